/*
 * Drives PcPosBusiness sales against in-process PosTerminal stubs on loopback and checks the
 * returned results, the result event, abort, sale options, serial-number handling and failure
 * statuses. Each test starts a stub through Terminal, which registers it so Dispose can stop it,
 * and then builds a client with Business pointed at the same port. Effects on the terminal side
 * are checked by polling the stub's Screen text with ScreenShows. Outcomes on the client side are
 * compared with PcPosCommand.ErrorMessage of a FrameExchangeResponse code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PcPosDll;
using PosTerminalStub;
using Xunit;

namespace PcPosDll.Tests
{
    public class SaleTests : IDisposable
    {
        /// <summary>
        /// Every stub started by Terminal is kept here so Dispose can stop it; xUnit makes a new
        /// instance for each test, so the list only holds that test's stubs.
        /// </summary>
        readonly List<PosTerminal> terminals = new List<PosTerminal>();

        PosTerminal Terminal(int port)
        {
            // Each test passes its own port so no two stubs listen on the same one; the Screen
            // writer collects the stub's log text for ScreenShows to search.
            PosTerminal terminal = new PosTerminal { Port = port, HolderTime = 100, Screen = new StringWriter() };
            terminal.Start();
            terminals.Add(terminal);
            return terminal;
        }

        public void Dispose()
        {
            terminals.ForEach(terminal => terminal.Stop());
        }

        static PcPosBusiness Business(int port)
        {
            // PcPosRetryTimeOut and PcPosResponseTimeout take arrays of millisecond values; tests
            // that need a longer wait replace PcPosResponseTimeout.
            return new PcPosBusiness
            {
                PcPosIp = "127.0.0.1",
                PcPosPort = port,
                PcPosRetryTimeOut = new[] { 1000, 1000 },
                PcPosResponseTimeout = new[] { 5000, 1000, 1000 },
                Pc2PosAmount = "12000",
                Pc2PosInvoiceNumber = "1001"
            };
        }

        /// <summary>
        /// Polls every 20 ms for up to 5 s and returns false on timeout, so a missing log line
        /// fails the assert instead of hanging the test.
        /// </summary>
        static bool ScreenShows(PosTerminal terminal, string text)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 5000)
            {
                // StringWriter is not thread-safe, so the text is read under a lock on the writer
                // object.
                lock (terminal.Screen)
                {
                    if (terminal.Screen.ToString().Contains(text))
                    {
                        return true;
                    }
                }
                Thread.Sleep(20);
            }
            return false;
        }

        [Fact]
        public void SyncSaleReturnsTheTerminalsAnswer()
        {
            PosTerminal terminal = Terminal(19101);
            PosResult result = Business(19101).SyncPcPosTransaction();

            // Statuses are compared as the message text that ErrorMessage gives for a code, not as
            // the enum value.
            Assert.Equal(PcPosCommand.ErrorMessage((int)FrameExchangeResponse.Success), result.PcPosStatus);
            // Amount and RRN are trimmed of trailing '\0' characters before comparing, since the
            // fields can carry that padding.
            Assert.Equal("12000", result.Amount.TrimEnd('\0'));
            Assert.Equal("603799******7890", result.CardNo);
            Assert.Equal("000000000001", result.RRN.TrimEnd('\0'));
            // The expected date is today's Persian date taken when the assert runs.
            Assert.Equal(Utility.GetPersianPcDate(), result.transactionDate);
            Assert.True(ScreenShows(terminal, "Amount 12000, invoice 1001, function , message 0200, processing 000000"));
        }

        [Fact]
        public void AsyncSaleGivesTheAnswerToTheJobAndTheEvent()
        {
            Terminal(19102);
            PcPosBusiness business = Business(19102);
            PosResult raised = null;
            business.OnPcPosResult += (sender, result) => raised = result;

            Job<PosResult> sale = business.AsyncPcPosTransaction();

            Assert.True(sale.Wait(10000));
            Assert.Equal("000000000001", sale.Result.RRN.TrimEnd('\0'));
            // The event handler must receive the very same PosResult object that the job returns.
            Assert.Same(sale.Result, raised);

            PcPosBusiness misnamed = Business(19102);
            // With a host name in place of an address, the job is still expected to finish within
            // 5 s, but with a null result instead of a PosResult.
            misnamed.PcPosIp = "pos-terminal";
            Job<PosResult> failed = misnamed.AsyncPcPosTransaction();
            Assert.True(failed.Wait(5000));
            Assert.Null(failed.Result);
        }

        [Fact]
        public void AbortEndsAPendingSaleAndSendsEot()
        {
            PosTerminal terminal = Terminal(19103);
            // A 20 s holder time keeps the terminal from answering, so the sale stays pending
            // until it is aborted.
            terminal.HolderTime = 20000;
            PcPosBusiness business = Business(19103);
            // A single 20 s response wait outlasts the abort, so the job can only end because of
            // the abort.
            business.PcPosResponseTimeout = new[] { 20000 };
            Job<PosResult> sale = business.AsyncPcPosTransaction();
            Assert.True(ScreenShows(terminal, "Amount 12000"));
            Thread.Sleep(500); // the ACKed sale reaches its wait for the response

            Assert.Equal(FrameExchangeResponse.Success, business.AbortPcPosOperation());

            Assert.True(sale.Wait(5000));
            Assert.Equal(PcPosCommand.ErrorMessage((int)FrameExchangeResponse.CanceledByClient), sale.Result.PcPosStatus);
            Assert.True(ScreenShows(terminal, "EOT from the PC"));
        }

        [Fact]
        public void SaleIdAndMultiMerchantSplitReachTheTerminalAsOptions()
        {
            PosTerminal terminal = Terminal(19104);
            PcPosBusiness business = Business(19104);
            // The split is given as amounts; together with the sale ID, it must reach the terminal
            // as request options 1 and 2.
            business.SetMultiMerchantsData(new List<string> { "1000", "11000" }, MultiMerchantMode.Amoumt);
            business.SetSaleId("SALE-77");

            business.SyncPcPosTransaction();

            Assert.True(ScreenShows(terminal, "Option 1: 0020100000000100002000000011000"));
            Assert.True(ScreenShows(terminal, "Option 2: SALE-77"));
        }

        [Fact]
        public void SaleRunsEncryptedUnderTheTerminalsSerialNumberAndEndsAfterMaxRetryUnderAnother()
        {
            PosTerminal terminal = Terminal(19105);
            terminal.SerialNo = "Serial-0042";
            PcPosBusiness business = Business(19105);
            business.PcPosSerialNo = "Serial-0042";

            Assert.Equal(PcPosCommand.ErrorMessage((int)FrameExchangeResponse.Success), business.SyncPcPosTransaction().PcPosStatus);
            Assert.True(ScreenShows(terminal, "Amount 12000, invoice 1001"));

            // With serials that do not match, the terminal refuses each frame with a NACK, and the
            // PC gives up with MaxRetry.
            business.PcPosSerialNo = "Serial-0043";
            Assert.Equal(PcPosCommand.ErrorMessage((int)FrameExchangeResponse.MaxRetry), business.SyncPcPosTransaction().PcPosStatus);
            Assert.True(ScreenShows(terminal, "frame refused: NACK"));
        }

        [Fact]
        public void NoTerminalListeningGivesTheConnectFailure()
        {
            // No stub is started on this port, so the connect fails; the failure is reported as
            // CanceledByClient in both ResponseCode (as a number string) and the status, with the
            // amount still filled in.
            PosResult result = Business(19107).SyncPcPosTransaction();

            Assert.Equal(((int)FrameExchangeResponse.CanceledByClient).ToString(), result.ResponseCode);
            Assert.Equal(PcPosCommand.ErrorMessage((int)FrameExchangeResponse.CanceledByClient), result.PcPosStatus);
            Assert.Equal("12000", result.Amount.TrimEnd('\0'));
        }

        [Fact]
        public void CardHolderWhoCancelsEndsTheSaleAsCancelledByTheUser()
        {
            // When the holder cancels on the stub, the client reports CanceleByRemote.
            Terminal(19108).HolderCancels = true;

            PosResult result = Business(19108).SyncPcPosTransaction();

            Assert.Equal(PcPosCommand.ErrorMessage((int)FrameExchangeResponse.CanceleByRemote), result.PcPosStatus);
        }
    }
}
