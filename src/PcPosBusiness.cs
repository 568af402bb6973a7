/*
 * Lets a host application set the device address, timeouts and sale fields, then run one
 * transaction against the POS device through a shared PcPosCommand. Most setters copy their value
 * into PosCommand.SaleDetailes and do not rethrow: exceptions go to the console and to a log file
 * under the application-data folder. A transaction connects with ConnectToPos and, only if that
 * succeeds, sends RequestTransaction. Both calls share the CancelTransaction source, which
 * AbortPcPosOperation cancels. SyncPcPosTransaction blocks its caller, while AsyncPcPosTransaction
 * runs the same steps inside a job and also hands OnPcPosResult to the command.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;

namespace PcPosDll
{
    public class PcPosBusiness
    {
        /// <summary>
        /// A new source is created when each transaction starts and is passed to both its connect
        /// and request calls. It is null until the first transaction and disposed by
        /// AbortPcPosOperation.
        /// </summary>
        private JobCancellationTokenSource CancelTransaction;

        PcPosCommand PosCommand;
        PcPosOperationMode OperationMode;
        /// <summary>
        /// Passed to ConnectToPos and DisconnectFromPos and set through PcPosRetryTimeOut; it stays
        /// null until the host assigns it.
        /// </summary>
        int[] ConnectionTimeOut;
        /// <summary>
        /// Only the async transaction uses this; the sync one passes a fixed array.
        /// </summary>
        int[] ResponseTimeOut;
        string LogPath;
        /// <summary>
        /// Points the DataDirectory app-domain value at the roaming application-data folder and
        /// creates the log folder, so later File.AppendText calls have a folder to write into. The
        /// command starts in the base frame version until PcPosSerialNo switches it.
        /// </summary>
        public PcPosBusiness()
        {
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Belrotor\\PcPos\\Log\\PcPosDllLog.Dat";

            // Appending \..\ to the file path names the folder that holds the log file, and that
            // folder is what gets created; the file itself appears on the first append.
            if (!Directory.Exists(LogPath + "\\..\\"))
            {
                Directory.CreateDirectory(LogPath + "\\..\\");
            }
            PosCommand = new PcPosCommand();
            PosCommand.PcPosMessageVersion = FrameVersion.Belrotor;
        }
        /// <summary>
        /// Handed to PosCommand when an async transaction starts, and raised here directly when the
        /// async body throws.
        /// </summary>
        public event EventHandler<PosResult> OnPcPosResult;

        public string PcPosPsP { get; set; }
        /// <summary>
        /// Parsed with IPAddress.Parse each time a transaction starts. An invalid string throws
        /// there, which gives null from the sync call or an error event from the async one.
        /// </summary>
        public string PcPosIp
        {
            get { return PosCommand.Ip; }
            set { PosCommand.Ip = value; }
        }
        public int PcPosPort
        {
            get { return PosCommand.Port; }
            set { PosCommand.Port = value; }
        }
        public string PcPosSerialNo
        {
            get { return PosCommand.PosSerialNo; }
            // A non-empty value is lowercased and right-padded with spaces to 16 characters;
            // longer values are kept whole. It also switches the command and its P3500 member to
            // the encryption frame version, so "AB12" is stored as "ab12" plus 12 spaces. An empty
            // value resets both to the base version. Null throws on Length, and the catch resets
            // both the same way and clears the serial.
            set
            {
                try
                {
                    if (value != "" && value.Length != 0)
                    {
                        PosCommand.PosSerialNo = value.ToLower().PadRight(16, ' ');
                        PosCommand.PcPosMessageVersion = FrameVersion.BelrotorEncryption;
                        PosCommand.P3500.PcPosMessageVersion = FrameVersion.BelrotorEncryption;
                    }
                    else
                    {
                        PosCommand.PcPosMessageVersion = FrameVersion.Belrotor;
                        PosCommand.P3500.PcPosMessageVersion = FrameVersion.Belrotor;
                        PosCommand.PosSerialNo = "";
                    }
                }
                catch (Exception ex)
                {
                    PosCommand.PcPosMessageVersion = FrameVersion.Belrotor;
                    PosCommand.P3500.PcPosMessageVersion = FrameVersion.Belrotor;
                    PosCommand.PosSerialNo = "";
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }

        /// <summary>
        /// The array is stored by reference, so later edits to the caller's array change the next
        /// connect.
        /// </summary>
        public int[] PcPosRetryTimeOut
        {
            get { return ConnectionTimeOut; }
            set { ConnectionTimeOut = value; }
        }
        public int[] PcPosResponseTimeout
        {
            get { return ResponseTimeOut; }
            set { ResponseTimeOut = value; }
        }
        #region " PC to POS "

        /// <summary>
        /// Each Pc2Pos property forwards to a field of PosCommand.SaleDetailes, and any exception
        /// its setter throws is logged rather than passed to the caller.
        /// </summary>
        public string Pc2PosAmount
        {
            get { return PosCommand.SaleDetailes.Amount; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Amount = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }

        /// <summary>
        /// Both transaction methods overwrite this with "000000" before connecting, so a value set
        /// here is not sent.
        /// </summary>
        public string Pc2PosProccesingCode
        {
            get { return PosCommand.SaleDetailes.ProccessingCode; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.ProccessingCode = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }

        public string Pc2PosInvoiceNumber
        {
            get { return PosCommand.SaleDetailes.InvoiceNumber; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.InvoiceNumber = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }

        public string Pc2PosFunctionCode
        {
            get { return PosCommand.SaleDetailes.FunctionCode; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.FunctionCode = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }

        /// <summary>
        /// Both transaction methods overwrite this with "0200" before connecting.
        /// </summary>
        public string Pc2PosType
        {
            get { return PosCommand.SaleDetailes.MessageType; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.MessageType = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }

        /// <summary>
        /// SetMultiMerchantsData writes its encoded string here.
        /// </summary>
        public string Pc2PosField1
        {
            get { return PosCommand.SaleDetailes.Opt1; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt1 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }
        /// <summary>
        /// SetSaleId stores the sale id here.
        /// </summary>
        public string Pc2PosField2
        {
            get { return PosCommand.SaleDetailes.Opt2; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt2 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }
        public string Pc2PosField3
        {
            get { return PosCommand.SaleDetailes.Opt3; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt3 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }
        public string Pc2PosField4
        {
            get { return PosCommand.SaleDetailes.Opt4; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt4 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }
        public string Pc2PosField5
        {
            get { return PosCommand.SaleDetailes.Opt5; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt5 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }
        public string Pc2PosField6
        {
            get { return PosCommand.SaleDetailes.Opt6; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt6 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }
        public string Pc2PosField7
        {
            get { return PosCommand.SaleDetailes.Opt7; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt7 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }
        public string Pc2PosField8
        {
            get { return PosCommand.SaleDetailes.Opt8; }
            set
            {
                try
                {
                    PosCommand.SaleDetailes.Opt8 = value;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }
                }
            }
        }


        #endregion
        public static string PcPosDllVersion
        {
            get
            {
                // Reports the version of the assembly that contains this code.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Stores the sale id in Pc2PosField2, whose setter already logs its own exceptions.
        /// </summary>
        public void SetSaleId(string saleId)
        {
            try
            {
                this.Pc2PosField2 = saleId;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (StreamWriter sw = File.AppendText(LogPath))
                {
                    Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                }
            }
        }

        /// <summary>
        /// Builds one string and stores it in Pc2PosField1. It holds the mode as a decimal number,
        /// then the entry count as two digits, then for each entry a two-digit sequence number and
        /// the value left-padded with zeros. Amounts are padded to 12 characters and percents to 2.
        /// Longer values, and counts above 99, keep all their digits.
        /// </summary>
        public void SetMultiMerchantsData(List<string> multiMerchantValue, MultiMerchantMode multiMerchantMode)
        {
            string multiMerchantData = "";

            int step = 1;


            char pad = '0';

            try
            {
                if (multiMerchantMode == MultiMerchantMode.Amoumt)
                {
                    // Example for amount mode with "5000" and "20000": after the mode number come
                    // "02", "01000000005000" and "02000000020000".
                    multiMerchantData += Convert.ToByte(MultiMerchantMode.Amoumt);

                    multiMerchantData += String.Format("{0,2:00}", multiMerchantValue.Count);

                    foreach (string item in multiMerchantValue)
                    {
                        multiMerchantData += String.Format("{0,2:00}", step);
                        multiMerchantData += item.PadLeft(12, pad);
                        step++;
                    }
                    // Field1 is assigned only after the whole loop, so a null list or a null item
                    // throws first and leaves Field1 as it was.
                    Pc2PosField1 = multiMerchantData;
                }
                else if (multiMerchantMode == MultiMerchantMode.Percent)
                {
                    multiMerchantData += Convert.ToByte(MultiMerchantMode.Percent);

                    multiMerchantData += String.Format("{0,2:00}", multiMerchantValue.Count);

                    foreach (string item in multiMerchantValue)
                    {
                        multiMerchantData += String.Format("{0,2:00}", step);
                        // Example: a percent of "5" becomes "05", and "100" stays "100".
                        multiMerchantData += item.PadLeft(2, pad);
                        step++;
                    }
                    Pc2PosField1 = multiMerchantData;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());

                using (StreamWriter sw = File.AppendText(LogPath))
                {
                    Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                }
            }
        }

        /// <summary>
        /// Cancels the source used by the current transaction. It then disconnects using a fresh
        /// source, so the disconnect itself cannot be canceled by that call, waits for it and
        /// disposes the transaction source. The disconnect result is returned, or NoResponse when
        /// anything throws, as when no transaction has started yet and CancelTransaction is null.
        /// </summary>
        public FrameExchangeResponse AbortPcPosOperation()
        {
            try
            {
                CancelTransaction.Cancel();
                Job<FrameExchangeResponse> DisConnect = PosCommand.DisconnectFromPos(ConnectionTimeOut, new JobCancellationTokenSource());
                DisConnect.Wait();

                CancelTransaction.Dispose();

                return DisConnect.Result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (StreamWriter sw = File.AppendText(LogPath))
                {
                    Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                }
                return FrameExchangeResponse.NoResponse;
            }
        }
        /// <summary>
        /// Connects and then requests on the calling thread, blocking on each job. A failed connect
        /// returns the connect job's PosResult. Otherwise the request's PosResult is returned
        /// whether it succeeded or not. Exceptions are logged and give null.
        /// </summary>
        public PosResult SyncPcPosTransaction()
        {
            try
            {
                CancelTransaction = new JobCancellationTokenSource();

                PosCommand.SaleDetailes.MessageType = "0200";
                PosCommand.SaleDetailes.ProccessingCode = "000000";

                Job<Tuple<FrameExchangeResponse, NetworkStream, PosResult>> ConnectOperation = PosCommand.ConnectToPos(new IPEndPoint(IPAddress.Parse(PosCommand.Ip), PosCommand.Port), ConnectionTimeOut, CancelTransaction);

                // Wait's bool result is not checked. If the job never assigned Result, reading
                // Item1 throws, and the catch returns null.
                ConnectOperation.Wait();

                if (ConnectOperation.Result.Item1 != FrameExchangeResponse.Success)
                {
                    return ConnectOperation.Result.Item3;
                }

                // Fixed timeouts are used here instead of PcPosResponseTimeout.
                Job<Tuple<FrameExchangeResponse, PosResult>> RequestOperation = PosCommand.RequestTransaction(new[] { 180000, 5000, 5000 }, CancelTransaction);

                RequestOperation.Wait();

                // BitMap is cleared after every request that returns, before its status is
                // checked.
                PosCommand.SaleDetailes.BitMap = 0;

                if (RequestOperation.Result.Item1 != FrameExchangeResponse.Success)
                {
                    return RequestOperation.Result.Item2;
                }
                return RequestOperation.Result.Item2;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                using (StreamWriter sw = File.AppendText(LogPath))
                {
                    Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                }
                return null;
            }
        }
        /// <summary>
        /// Runs the same connect-then-request steps inside a job named "AsyncPcPosTransaction" and
        /// returns that job at once; its Result holds the PosResult. CancelTransaction is created
        /// inside the job, on the job's thread.
        /// </summary>
        public Job<PosResult> AsyncPcPosTransaction()
        {

            return Job.Run<PosResult>(() =>
            {
                try
                {
                    CancelTransaction = new JobCancellationTokenSource();
                    // Copies the handlers subscribed at this moment into the command. Delegates
                    // are immutable, so handlers added later are not seen by the command for this
                    // transaction.
                    PosCommand.OnTransactionResult = this.OnPcPosResult;

                    PosCommand.SaleDetailes.MessageType = "0200";
                    PosCommand.SaleDetailes.ProccessingCode = "000000";

                    Job<Tuple<FrameExchangeResponse, NetworkStream, PosResult>> ConnectOperation = PosCommand.ConnectToPos(new IPEndPoint(IPAddress.Parse(PosCommand.Ip), PosCommand.Port), ConnectionTimeOut, CancelTransaction);

                    ConnectOperation.Wait();

                    if (ConnectOperation.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        return ConnectOperation.Result.Item3;
                    }

                    // Unlike the sync path, this passes PcPosResponseTimeout as it is, which is
                    // null unless the host set it.
                    Job<Tuple<FrameExchangeResponse, PosResult>> RequestOperation = PosCommand.RequestTransaction(this.ResponseTimeOut, CancelTransaction);

                    RequestOperation.Wait();

                    PosCommand.SaleDetailes.BitMap = 0;

                    if (RequestOperation.Result.Item1 != FrameExchangeResponse.Success)
                    {
                        return RequestOperation.Result.Item2;
                    }
                    return RequestOperation.Result.Item2;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    using (StreamWriter sw = File.AppendText(LogPath))
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), sw);
                    }

                    // Whatever the exception was, subscribers get a result carrying the
                    // socket-error status, the current amount and the date and time from Utility.
                    // The job's Result is then null.
                    OnPcPosResult?.Invoke(this, new PosResult
                    {
                        Amount = this.Pc2PosAmount,
                        ApprovalCode = "",
                        CardNo = "",
                        Merchant = "",
                        PcPosStatus = PcPosCommand.ErrorMessage((int)FrameExchangeResponse.SocketError),
                        transactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime()
                    });

                    return null;
                }
            }, "AsyncPcPosTransaction");
        }
    }
}
