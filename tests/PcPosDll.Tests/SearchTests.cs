/*
 * Checks PcPosDiscovery against two PosTerminal stubs that answer on a shared discovery port from
 * different loopback addresses. The constructor starts both stubs and Dispose stops them, so every
 * test sees the same pair. Found waits on a search job and turns its devices into sorted text
 * lines, so results compare the same whatever order the answers arrive in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PcPosDll;
using PosTerminalStub;
using Xunit;

namespace PcPosDll.Tests
{
    public class SearchTests : IDisposable
    {
        const int DiscoveryPort = 19201;
        readonly PosTerminal first = new PosTerminal { Port = 19202, TerminalId = "11111111", MerchantId = "000000000000011", MerchantName = "Shop ۱۲", DiscoveryPort = DiscoveryPort, Screen = new StringWriter() };
        readonly PosTerminal second = new PosTerminal { Ip = "127.0.0.2", Port = 19203, TerminalId = "22222222", MerchantId = "000000000000022", MerchantName = "Shop ۳۴", DiscoveryPort = DiscoveryPort, Screen = new StringWriter() };

        public SearchTests()
        {
            first.Start();
            second.Start();
        }

        public void Dispose()
        {
            first.Stop();
            second.Stop();
        }

        static IEnumerable<string> Found(Job<IEnumerable<PosDevice>> search)
        {
            Assert.True(search.Wait(5000));
            // Each device becomes "ip:port terminalId merchantId name", sorted so the order in
            // which answers arrive does not matter.
            return search.Result.Select(device => device.IpAdress + ":" + device.Port + " " + device.TerminalId + " " + device.MechantId + " " + device.MerchantName).OrderBy(text => text);
        }

        [Fact]
        public void SearchListsEachAnnouncingTerminalOnce()
        {
            PcPosDiscovery discovery = new PcPosDiscovery();
            IEnumerable<PosDevice> raised = null;
            discovery.OnSearchPcPos += (sender, devices) => raised = devices;

            Job<IEnumerable<PosDevice>> search = discovery.SearchPcPos(DiscoveryPort, 1000);

            Assert.Equal(new[] { "127.0.0.1:19202 11111111 000000000000011 Shop ۱۲", "127.0.0.2:19203 22222222 000000000000022 Shop ۳۴" }, Found(search));
            // The event must receive the same device sequence as the job result.
            Assert.Equal(search.Result, raised);
        }

        [Fact]
        public void SearchesByAFieldKeepOnlyTheMatchingTerminal()
        {
            PcPosDiscovery discovery = new PcPosDiscovery();

            // Searching for the name written with ASCII digits is expected to match the terminal
            // whose name uses Persian digits.
            Assert.Equal(new[] { "127.0.0.1:19202 11111111 000000000000011 Shop ۱۲" }, Found(discovery.SearchPcPosByMerchantName(DiscoveryPort, 1000, "Shop 12")));
            Assert.Equal(new[] { "127.0.0.2:19203 22222222 000000000000022 Shop ۳۴" }, Found(discovery.SearchPcPosByIp(DiscoveryPort, 1000, "127.0.0.2")));
            Assert.Equal(new[] { "127.0.0.1:19202 11111111 000000000000011 Shop ۱۲" }, Found(discovery.SearchPcPosByTerminalId(DiscoveryPort, 1000, "11111111")));
            Assert.Equal(new[] { "127.0.0.2:19203 22222222 000000000000022 Shop ۳۴" }, Found(discovery.SearchPcPosByMerchantId(DiscoveryPort, 1000, "000000000000022")));
        }

        [Fact]
        public void AbortEndsALongSearchWithWhatWasFound()
        {
            PcPosDiscovery discovery = new PcPosDiscovery();
            Stopwatch watch = Stopwatch.StartNew();
            // A 60 s search is aborted after 700 ms; both terminals should already be found, and
            // the whole test should end well within 10 s.
            Job<IEnumerable<PosDevice>> search = discovery.SearchPcPos(DiscoveryPort, 60000);
            System.Threading.Thread.Sleep(700);

            discovery.AborSearchOperation();

            Assert.Equal(2, Found(search).Count());
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }
    }
}
