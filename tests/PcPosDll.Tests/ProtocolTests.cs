/*
 * Unit tests for the payment library. They cover the frames PcPosMessage builds (length, version,
 * type, ETX and LRC, with 3DES under a serial-number key for version "001"), the fixed-width
 * request and UTF-16 response layouts of PcPosPacket, and card masking in PosResult. They also
 * cover the option strings PcPosBusiness builds, the wait, cancel, fault and continuation
 * behaviour of Job, and a loopback exchange where a truncated frame is NACKed before the full one
 * is accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PcPosDll;
using Xunit;

namespace PcPosDll.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void PlainFrameCarriesLengthVersionTypeEtxAndLrc()
        {
            byte[] frame = new PcPosMessage().CreatePcPosFrame(Encoding.ASCII.GetBytes("AB"), PacketType.Request, "");

            // STX, length "  8" (2 data bytes + 6), version "000" since none is given, type 0x11,
            // "AB", ETX, then the LRC. The LRC starts at 0x03 and XORs every byte after STX
            // through the data: 0x20^0x20^0x38^0x30^0x30^0x30^0x11^0x41^0x42 is 0x1A, and
            // 0x1A^0x03 gives 0x19.
            Assert.Equal(new byte[] { 0x02, 0x20, 0x20, 0x38, 0x30, 0x30, 0x30, 0x11, 0x41, 0x42, 0x03, 0x19 }, frame);
        }

        [Fact]
        public void FrameOfVersion001IsEncryptedUnderTheKeyOfTheSerialNumber()
        {
            // Sixteen characters, so each key byte uses one of them directly.
            string serialNo = "pos-serial-0001 ";
            byte[] frame = new PcPosMessage().CreatePcPosFrame(Encoding.ASCII.GetBytes("AB"), PacketType.Request, serialNo, "001");

            // 1 STX + 3 length + 3 version + 1 type + 8 cipher bytes + ETX + LRC makes 18, and the
            // length field 14 is the 8 encrypted bytes plus 6. The outer LRC is taken over the
            // ciphertext.
            Assert.Equal(18, frame.Length);
            Assert.Equal(" 14001", Encoding.ASCII.GetString(frame, 1, 6));
            Assert.Equal(0x11, frame[7]);
            Assert.Equal(0x03, frame[16]);
            Assert.Equal(frame.Skip(1).Take(15).Aggregate((byte)0x03, (lrc, b) => (byte)(lrc ^ b)), frame[17]);
            // Key byte j is (j + 1) times the j-th character code, kept to its low 8 bits by the
            // byte cast.
            byte[] key = new byte[16];
            for (int j = 0; j < 16; j++)
            {
                key[j] = (byte)((j + 1) * serialNo[j]);
            }
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.None };
            byte[] plain = tdes.CreateDecryptor().TransformFinalBlock(frame, 8, 8);
            // Decrypted block: inner length "002", the payload "AB", its own LRC (0x41^0x42^0x03 =
            // 0x00), then two zero bytes filling the 8-byte block.
            Assert.Equal(new byte[] { 0x30, 0x30, 0x32, 0x41, 0x42, 0x41 ^ 0x42 ^ 0x03, 0, 0 }, plain);
        }

        [Fact]
        public void RequestLaysOutFixedFieldsBitmapAndPresentOptions()
        {
            PcPosPacket packet = new PcPosPacket { Amount = "12000", InvoiceNumber = "1001", MessageType = "0200", ProccessingCode = "000000" };
            packet.Opt2 = "SALE-1";
            packet.Opt8 = "x";

            string request = Encoding.ASCII.GetString(packet.SerializeRequestData());

            // Fixed fields: amount NUL-padded to 13, invoice space-padded to 10, a blank
            // 4-character function field, message type and processing code. Then comes one bitmap
            // byte and each present option as a 3-character space-padded length followed by its
            // text. Opt8 sets the bitmap's top bit, which the ASCII decoder shows as "?".
            Assert.Equal("12000\0\0\0\0\0\0\0\0" + "1001      " + "    " + "0200" + "000000" + "?" + "  6SALE-1" + "  1x", request);
            // The bitmap is built while serialising; the BitMap property itself stays 0.
            Assert.Equal(0, packet.BitMap);
        }

        /// <summary>
        /// UTF-16 fields of fixed character widths (code 4, amount 13, card 17, processing code 7,
        /// transaction number 7, blank 6), then eight 2-byte date parts, then RRN 13, approval code
        /// 7, terminal 9, merchant 16 and 30 blank characters.
        /// </summary>
        static byte[] Response(short[] date)
        {
            List<byte> response = new List<byte>();
            foreach (var field in new[] { Tuple.Create("00", 4), Tuple.Create("12000", 13), Tuple.Create("6037991234567890", 17), Tuple.Create("000000", 7), Tuple.Create("000042", 7), Tuple.Create("", 6) })
            {
                response.AddRange(Encoding.Unicode.GetBytes(field.Item1.PadRight(field.Item2, '\0')));
            }
            response.AddRange(date.SelectMany(BitConverter.GetBytes));
            response.AddRange(Encoding.Unicode.GetBytes("123456789012\0" + "654321\0" + "12345678\0" + "000000000012345\0" + new string('\0', 30)));
            return response.ToArray();
        }

        [Fact]
        public void ResponseIsDecodedWithTheTerminalDateOrElseThePcDate()
        {
            // Date parts are year, month, day of week, day, hour, minute, second and millisecond.
            // {1403, 1, 3, 5, 9, 7, 8, 0} gives "1403/01/05" and " 9:07:08": the hour is
            // space-padded, minutes and seconds zero-padded, and the day of week is not shown.
            PosResult result = new PcPosPacket().DeSerializeResponseData(Response(new short[] { 1403, 1, 3, 5, 9, 7, 8, 0 }));

            Assert.Equal("00", result.ResponseCode.TrimEnd('\0'));
            Assert.Equal("12000", result.Amount.TrimEnd('\0'));
            Assert.Equal("603799******7890", result.CardNo);
            Assert.Equal("000042", result.TransactionNo.TrimEnd('\0'));
            Assert.Equal("1403/01/05", result.transactionDate);
            Assert.Equal(" 9:07:08", result.TransactionTime);
            Assert.Equal("123456789012", result.RRN.TrimEnd('\0'));
            Assert.Equal("654321", result.ApprovalCode.TrimEnd('\0'));
            Assert.Equal("12345678", result.Terminal.TrimEnd('\0'));
            Assert.Equal("000000000012345", result.Merchant.TrimEnd('\0'));

            PersianCalendar calendar = new PersianCalendar();
            DateTime now = DateTime.Now;
            // All-zero date parts make the decoder use the PC's current Persian date and time
            // instead.
            PosResult undated = new PcPosPacket().DeSerializeResponseData(Response(new short[8]));
            Assert.Equal(string.Format("{0:D4}/{1:D2}/{2:D2}", calendar.GetYear(now), calendar.GetMonth(now), calendar.GetDayOfMonth(now)), undated.transactionDate);
            Assert.Matches(@"^\d\d:\d\d:\d\d$", undated.TransactionTime);
        }

        [Fact]
        public void CardNumberIsMaskedBetweenItsFirstSixAndLastFourDigits()
        {
            // Keeps the first six and last four digits, drops the trailing NUL and stars the six
            // between; empty or unset input gives an empty string.
            Assert.Equal("603799******7890", new PosResult { CardNo = "6037991234567890\0" }.CardNo);
            Assert.Equal("", new PosResult { CardNo = "" }.CardNo);
            Assert.Equal("", new PosResult().CardNo);
        }

        [Fact]
        public void MultiMerchantSplitAndSaleIdGoToTheFirstTwoOptions()
        {
            PcPosBusiness business = new PcPosBusiness();

            business.SetMultiMerchantsData(new List<string> { "1000", "2000" }, MultiMerchantMode.Amoumt);
            // Amount mode: length " 31", mode "0", count "02", then per merchant a 2-digit index
            // and the amount zero-padded to 12 digits, so 1 + 2 + 14 + 14 = 31.
            Assert.Equal(" 31" + "0" + "02" + "01000000001000" + "02000000002000", business.Pc2PosField1);
            business.SetMultiMerchantsData(new List<string> { "60", "40" }, MultiMerchantMode.Percent);
            // Percent mode uses "1" and 2-digit shares, so 1 + 2 + 4 + 4 = 11.
            Assert.Equal(" 11" + "1" + "02" + "0160" + "0240", business.Pc2PosField1);
            business.SetSaleId("SALE-77");
            // The sale ID becomes option 2, led by its length 7 padded to three characters.
            Assert.Equal("  7SALE-77", business.Pc2PosField2);
        }

        [Fact]
        public void WaitThatTimesOutSetsIsTimeOut()
        {
            Job<int> job = Job.Run(() => { Thread.Sleep(5000); return 1; }, "slow");

            // After its 100 ms, Wait returns false and flags IsTimeOut while the job is still
            // running.
            Assert.False(job.Wait(100));
            Assert.True(job.IsTimeOut);
        }

        [Fact]
        public void CancelledTokenEndsAWait()
        {
            JobCancellationTokenSource cancel = new JobCancellationTokenSource();
            Job job = Job.Run(() => Thread.Sleep(5000), "slow");
            // The timer cancels the token after 100 ms, well inside the 5-second wait, so Wait
            // ends through cancellation: IsCanceled is set and IsTimeOut is not.
            new Timer(state => cancel.Cancel(), null, 100, Timeout.Infinite);

            Assert.False(job.Wait(5000, cancel));
            Assert.True(job.IsCanceled);
            Assert.False(job.IsTimeOut);
            Assert.True(cancel.Token.IsCancellationRequested);
        }

        [Fact]
        public void DelayedCancellationComesOnlyOnceItsDelayHasPassed()
        {
            // A source given 200 ms is not cancelled when created; its token's wait handle is
            // signalled once the delay has passed.
            JobCancellationTokenSource delayed = new JobCancellationTokenSource(200);

            Assert.False(delayed.IsCancellationRequested);
            Assert.True(delayed.Token.WaitHandle.WaitOne(5000));
            Assert.True(delayed.IsCancellationRequested);
        }

        [Fact]
        public void FaultedJobFailsItsWait()
        {
            Job job = Job.Run(() => { throw new InvalidOperationException("broken"); }, "faulty");

            // An exception thrown inside the job makes Wait return false, and Exception keeps its
            // message.
            Assert.False(job.Wait(5000));
            Assert.Equal("broken", job.Exception.Message);
        }

        [Fact]
        public void ContinueWithRunsAfterItsJob()
        {
            ManualResetEvent release = new ManualResetEvent(false);
            ManualResetEvent continued = new ManualResetEvent(false);
            bool jobDone = false;
            Job job = Job.Run(() => { release.WaitOne(); jobDone = true; }, "first");
            // The continuation sets continued only if jobDone is already true, so its firing
            // proves it ran after the job body.
            job.ContinueWith(() => { if (jobDone) continued.Set(); });

            Assert.False(continued.WaitOne(100));
            release.Set();
            Assert.True(continued.WaitOne(5000));

            ManualResetEvent later = new ManualResetEvent(false);
            // A continuation added after the job has finished still runs, and waiting on a
            // finished job returns at once rather than after its 3-second limit.
            job.ContinueWith(() => later.Set());
            Assert.True(later.WaitOne(5000));
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(job.Wait(TimeSpan.FromSeconds(3)));
            Assert.True(watch.ElapsedMilliseconds < 1000);
        }

        [Fact]
        public void ResponseCutShortIsNackedThenTakenWithoutItsTrailer()
        {
            // Both ends are in the test, over loopback port 19301: pc is the side
            // PcPosMessage.Receive reads, terminal the side the test writes frames from.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 19301);
            listener.Start();
            TcpClient pc = new TcpClient("127.0.0.1", 19301);
            using (TcpClient terminal = listener.AcceptTcpClient())
            {
                // Keeps the NACK read below from hanging if no answer comes.
                terminal.ReceiveTimeout = 3000;
                PcPosMessage message = new PcPosMessage();
                byte[] payload = Encoding.ASCII.GetBytes("00RESPONSE");
                byte[] frame = message.CreatePcPosFrame(payload, PacketType.Response, "");
                NetworkStream stream = terminal.GetStream();
                Job<Tuple<FrameExchangeResponse, byte[]>> receive = message.Receive(pc.GetStream(), new[] { 2000, 2000 }, new JobCancellationTokenSource());

                // Only STX, the three length characters and the first version byte arrive. Receive
                // answers with a NACK frame, which for empty data is 10 bytes (STX, length,
                // version, type, ETX, LRC) with its type at index 7.
                stream.Write(frame, 0, 5);
                byte[] answer = new byte[10];
                stream.Read(answer, 0, 10);
                Assert.Equal((byte)PacketType.Nack, answer[7]);
                stream.Write(frame, 0, frame.Length);

                // After the full frame, Receive completes with Success and only the payload bytes,
                // without header, ETX or LRC.
                Assert.True(receive.Wait(5000));
                Assert.Equal(FrameExchangeResponse.Success, receive.Result.Item1);
                Assert.Equal(payload, receive.Result.Item2);
            }
            pc.Close();
            listener.Stop();
        }
    }
}
