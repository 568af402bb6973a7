/*
 * Drives a PC-to-POS terminal session over TCP: connect, run one sale request, then disconnect,
 * each wrapped in a Job that blocks on the message layer in P3500. ConnectToPos must run first,
 * because it stores the NetworkStream that RequestTransaction and DisconnectFromPos then reuse.
 * RequestTransaction sends an inquiry frame, then the serialized sale from SaleDetailes, and then
 * waits for the terminal's reply. Every outcome of connect or transaction, whether success or a
 * failed step, is reported twice: through the OnTransactionResult event and through the returned
 * tuple. The frame version and serial number used for every frame follow the PosSerialNo setter.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.IO;
using System.Reflection;
using ExchangeResponse = System.Tuple<PcPosDll.FrameExchangeResponse, System.Net.Sockets.NetworkStream, PcPosDll.PosResult>;
using SendResponse = System.Tuple<PcPosDll.FrameExchangeResponse, byte[]>;

namespace PcPosDll
{
    public class PcPosCommand : IDisposable
    {
        /// <summary>
        /// Does the framing, sending and receiving for every exchange; all frames are built here
        /// with the current PosSerialNo and PcPosMessageVersion.
        /// </summary>
        public PcPosMessage P3500 = new PcPosMessage();
        /// <summary>
        /// Holds the sale request; its Amount is copied into every failure result, and it also
        /// turns the terminal's reply into a PosResult.
        /// </summary>
        public PcPosPacket SaleDetailes = new PcPosPacket();
        public string PcPosMessageVersion = FrameVersion.Belrotor;
        private bool disposed = false;
        /// <summary>
        /// Raised once per connect failure and once per transaction outcome, on the job's thread,
        /// before the job returns.
        /// </summary>
        public EventHandler<PosResult> OnTransactionResult;
        public string PosSerialNo
        {
            get
            {
                return P3500.PosSerialNo;
            }
            // Any value other than the empty string, including null, is stored and switches frames
            // to the encryption version; an empty string reverts to the plain version.
            set
            {
                if (value != "")
                {
                    P3500.PosSerialNo = value;
                    PcPosMessageVersion = FrameVersion.BelrotorEncryption;
                }
                else
                {
                    PcPosMessageVersion = FrameVersion.Belrotor;
                    P3500.PosSerialNo = "";
                }
            }
        }

        public string Ip;
        public int Port;

        /// <summary>
        /// Set only by a successful ConnectToPos; it stays null until then, and it is disposed by
        /// Dispose.
        /// </summary>
        private NetworkStream NetStream;

        public Job<ExchangeResponse> ConnectToPos(IPEndPoint EndPoint, int[] Timeout, JobCancellationTokenSource Cancel)
        {
            return Job.Run(() =>
            {
                try
                {
                    CultureInfo faIr = new CultureInfo("fa-Ir");
                    PosResult PosResult = null;
                    // Connect is waited on synchronously inside this job, so the caller's Cancel
                    // reaches the connect attempt only.
                    var ConnectResult = P3500.Connect(EndPoint, Timeout, Cancel);
                    ConnectResult.Wait();
                    // On failure the result has empty card fields, and the failure code is placed
                    // both as a number in ResponseCode and as text in PcPosStatus; the date and
                    // time are formatted with the fa-IR culture.
                    if (ConnectResult.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        PosResult = new PcPosDll.PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatus = ErrorMessage((int)ConnectResult.Result.Item1),
                            ResponseCode = ((int)ConnectResult.Result.Item1).ToString(),
                            OptionalField = "",
                            transactionDate = DateTime.Now.ToString(@"yyyy/MM/dd", faIr),
                            TransactionTime = DateTime.Now.ToString(@"HH:mm:ss", faIr)
                        };
                        if (OnTransactionResult != null)
                        {
                            OnTransactionResult(this, PosResult); // invoke the event
                        }
                        return new ExchangeResponse(ConnectResult.Result.Item1, null,
                            PosResult);
                    }
                    // The stream is kept for later calls and also returned; a failed connect
                    // leaves any earlier stream in place.
                    NetStream = ConnectResult.Result.Item2;
                    return new ExchangeResponse(ConnectResult.Result.Item1, ConnectResult.Result.Item2, null);
                }
                catch (Exception)
                {
                    throw;
                }
            }, "ConnectToPos");
        }

        public Job<FrameExchangeResponse> DisconnectFromPos(int[] Timeout, JobCancellationTokenSource Cancel)
        {
            return Job.Run(() =>
            {
                try
                {
                    // The end-of-transmission frame has an empty payload and is built before the
                    // checks below, so it is built even when nothing is sent.
                    byte[] EotPacket = P3500.CreatePcPosFrame(new Byte[0], PacketType.Eot, PosSerialNo, PcPosMessageVersion);
                    // With no stream, or one that can no longer read and write, there is nothing
                    // to close, so this counts as success without touching the terminal.
                    if (NetStream == null)
                    {
                        return FrameExchangeResponse.Success;
                    }
                    if ((NetStream.CanRead && NetStream.CanWrite) == false)
                    {
                        return FrameExchangeResponse.Success;
                    }
                    // Uses a new token source rather than the caller's Cancel, so the Eot send
                    // cannot be cancelled through that argument.
                    Job<SendResponse> SendEotResult = P3500.Send(NetStream, EotPacket, Timeout,
                        new JobCancellationTokenSource(), false);
                    SendEotResult.Wait();
                    return SendEotResult.Result.Item1;
                }
                catch (Exception)
                {
                    throw;
                }
            }, "DisconnectFromPos");
        }

        public Job<Tuple<FrameExchangeResponse, PosResult>> RequestTransaction(int[] Timeout, JobCancellationTokenSource Cancel)
        {
            return Job.Run(() =>
            {
                try
                {
                    // The inquiry and the request send both use three fixed 5000 ms timeouts; the
                    // caller's Timeout is applied only to waiting for the terminal's reply.
                    int[] Enqtime = new[] { 5000, 5000, 5000 };
                    PosResult PosResult = null;

                    // The inquiry frame carries no payload; if it fails, no sale data is sent.
                    var EnqBytes = P3500.CreatePcPosFrame(new byte[0], PacketType.Inm, PosSerialNo, PcPosMessageVersion);
                    var EnqResponse = P3500.Send(NetStream, EnqBytes, Enqtime, Cancel, true);
                    EnqResponse.Wait();
                    if (EnqResponse.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        PosResult = new PcPosDll.PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatus = ErrorMessage((int)EnqResponse.Result.Item1),
                            ResponseCode = ((int)EnqResponse.Result.Item1).ToString(),
                            OptionalField = "",
                            transactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        if (OnTransactionResult != null)
                        {
                            OnTransactionResult(this, PosResult); // invoke the event
                        }
                        return new Tuple<FrameExchangeResponse, PosResult>(EnqResponse.Result.Item1,
                            PosResult);
                    }
                    // The sale is sent only after the inquiry succeeds, using whatever
                    // SaleDetailes holds when this step runs.
                    var RequestBytes = SaleDetailes.SerializeRequestData();
                    var RequestPacket = P3500.CreatePcPosFrame(RequestBytes, PacketType.Request, PosSerialNo,
                        PcPosMessageVersion);
                    var SendRequestResponse = P3500.Send(NetStream, RequestPacket, Enqtime, Cancel, true);
                    SendRequestResponse.Wait();
                    if (SendRequestResponse.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        // Unlike the other failure results, this one leaves ResponseCode and
                        // OptionalField unset.
                        PosResult = new PcPosDll.PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatus = ErrorMessage((int)SendRequestResponse.Result.Item1),
                            transactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        if (OnTransactionResult != null)
                        {
                            OnTransactionResult(this, PosResult); // invoke the event
                        }
                        return new Tuple<FrameExchangeResponse, PosResult>(SendRequestResponse.Result.Item1,
                            PosResult);
                    }
                    // Blocks until the terminal replies, Timeout runs out or Cancel fires; this is
                    // where a customer's card interaction is waited on.
                    var ReceiveMessageResponse = P3500.Receive(NetStream, Timeout, Cancel);
                    ReceiveMessageResponse.Wait();
                    if (ReceiveMessageResponse.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        PosResult = new PcPosDll.PosResult
                        {
                            Amount = SaleDetailes.Amount,
                            ApprovalCode = "",
                            CardNo = "",
                            Merchant = "",
                            PcPosStatus = ErrorMessage((int)ReceiveMessageResponse.Result.Item1),
                            ResponseCode = ((int)ReceiveMessageResponse.Result.Item1).ToString(),
                            OptionalField = "",
                            transactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime()
                        };
                        if (OnTransactionResult != null)
                        {
                            OnTransactionResult(this, PosResult); // invoke the event
                        }
                        return new Tuple<FrameExchangeResponse, PosResult>(ReceiveMessageResponse.Result.Item1,
                            PosResult);
                    }
                    // The success path builds its result from the reply bytes, not from
                    // SaleDetailes.
                    PosResult = SaleDetailes.DeSerializeResponseData(ReceiveMessageResponse.Result.Item2);
                    // At this point the status is the success value, so PcPosStatus gets
                    // ErrorMessage's text for that value's integer.
                    PosResult.PcPosStatus = ErrorMessage((int)ReceiveMessageResponse.Result.Item1);
                    if (OnTransactionResult != null)
                    {
                        OnTransactionResult(this, PosResult); // invoke the event
                    }
                    return new Tuple<FrameExchangeResponse, PosResult>(ReceiveMessageResponse.Result.Item1,
                        PosResult);
                }
                catch (Exception)
                {
                    throw;
                }
            }, "RequestTransaction");
        }
        public void Dispose()
        {

            Dispose(true);

            // Dispose(true) already releases the stream, so the finalizer call is suppressed.
            GC.SuppressFinalize(this);

        }
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed stream is released, and only on an explicit Dispose; a second call
            // does nothing because of the flag.
            if (!this.disposed)
                if (disposing && NetStream != null)
                    NetStream.Dispose();

            disposed = true;
        }
        /// <summary>
        /// Turns a numeric FrameExchangeResponse or status code into a fixed display string; codes
        /// 0 to 5 each have their own text, and any other value gets the default text.
        /// </summary>
        public static string ErrorMessage(int ErrorNo)
        {
            switch (ErrorNo)
            {
                case (0):
                    return "پاسخی دریافت نشد";
                case 1:
                    return "خطا حداکثر دفعات تکرار";
                case 3:
                    return "لغو تراکنش توسط  کاربر پوز ";
                case 2:
                    return "لغو تراکنش توسط  پی سی پوز";
                case 4:
                    return "عملیات موفق";
                case 5:
                    return "خطای داخلی";
                default:
                    return "خطا ناشناخته";
            }
        }
    }
}
