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
        public PcPosMessage P3500 = new PcPosMessage();
        public PcPosPacket SaleDetailes = new PcPosPacket();
        public string PcPosMessageVersion = "000";
        private bool disposed = false;
        public EventHandler<PosResult> OnTransactionResult;
        public string PosSerialNo
        {
            get
            {
                return P3500.PosSerialNo;
            }
            set
            {
                if (value != "")
                {
                    P3500.PosSerialNo = value;
                    PcPosMessageVersion = "001";
                }
                else
                {
                    PcPosMessageVersion = "000";
                    P3500.PosSerialNo = "";
                }
            }
        }

        public string Ip;
        public int Port;

        private NetworkStream NetStream;

        public Job<ExchangeResponse> ConnectToPos(IPEndPoint EndPoint, int[] Timeout, JobCancellationTokenSource Cancel)
        {
            return Job.Run(() =>
            {
                try
                {
                    CultureInfo enGb = new CultureInfo("fa-Ir");
                    PosResult PosResult = null;
                    var ConnectResult = P3500.Connect(EndPoint, Timeout, Cancel);
                    ConnectResult.Wait();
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
                            transactionDate = DateTime.Now.ToString(@"yyyy/MM/dd", enGb),
                            TransactionTime = DateTime.Now.ToString(@"HH:mm:ss", enGb)
                        };
                        if (OnTransactionResult != null)
                        {
                            OnTransactionResult(this, PosResult); // invoke the event
                        }
                        return new ExchangeResponse(ConnectResult.Result.Item1, null,
                            PosResult);
                    }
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
                    byte[] EnqPacket = P3500.CreatePcPosFrame(new Byte[0], PacketType.Eot, PosSerialNo, PcPosMessageVersion);
                    if (NetStream == null)
                    {
                        return FrameExchangeResponse.Success;
                    }
                    if ((NetStream.CanRead && NetStream.CanWrite) == false)
                    {
                        return FrameExchangeResponse.Success;
                    }
                    Job<SendResponse> SendInitializeResult = P3500.Send(NetStream, EnqPacket, Timeout,
                        new JobCancellationTokenSource(), false);
                    SendInitializeResult.Wait();
                    return SendInitializeResult.Result.Item1;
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
                    int[] Enqtime = new[] { 5000, 5000, 5000 };
                    PosResult PosResult = null;
                    CultureInfo enGb = new CultureInfo("fa-Ir");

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
                    var RequestBytes = SaleDetailes.SerializeRequestData();
                    var RequestPacket = P3500.CreatePcPosFrame(RequestBytes, PacketType.Request, PosSerialNo,
                        PcPosMessageVersion);
                    var SendRequestResponse = P3500.Send(NetStream, RequestPacket, Enqtime, Cancel, true);
                    SendRequestResponse.Wait();
                    if (SendRequestResponse.Result.Item1 != FrameExchangeResponse.Success)
                    {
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
                    PosResult = SaleDetailes.DeSerializeResponseData(ReceiveMessageResponse.Result.Item2);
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

            GC.SuppressFinalize(this);

        }
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
                if (disposing && NetStream != null)
                    NetStream.Dispose();

            disposed = true;
        }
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

    public class PcPosDiscovery : IDisposable
    {
        public delegate void SearchPcPosResult<T>(object sender, T e);

        public event SearchPcPosResult<IEnumerable<PosDevice>> OnSearchPcPos;

        private string LogPath;
        private bool disposed = false;

        public PcPosDiscovery()
        {
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Sadad\PcPos\Log\" + "PcPosDllLog.Dat";
            //If Log Directory notExist,create directory
            if (!System.IO.Directory.Exists(LogPath + @"\..\"))
            {
                System.IO.Directory.CreateDirectory(LogPath + @"\..\");
            }
        }

        private JobCancellationTokenSource cancelSearch;

        private void CleanSearchOperation()
        {
            if (cancelSearch != null)
            {
                cancelSearch.Dispose();
                cancelSearch = null;
            }
            if (searchClient != null)
            {
                searchClient.Close();
                searchClient = null;
            }
        }

        public void AborSearchOperation()
        {
            cancelSearch.Cancel();
        }

        public Job<IEnumerable<PosDevice>> SearchPos(int port, List<PosDevice> serachResult, JobCancellationTokenSource cancelSearch)
        {
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                try
                {
                    PosDevice posSearchResult = new PosDevice();

                    searchClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));

                    while (!cancelSearch.IsCancellationRequested)
                    {
                        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, port);

                        var receiveCommand = Job.Run(() =>
                        {
                            byte[] test = searchClient.Receive(ref remoteEP);
                            return test;
                        }, "searchClient.Receive", cancelSearch);
                        receiveCommand.Wait(cancelSearch);


                        String posData = Encoding.UTF8.GetString(receiveCommand.Result);

                        var en = posData.Split(':').GetEnumerator();

                        foreach (var prop in posSearchResult.GetType().GetProperties())
                        {
                            en.MoveNext();
                            prop.SetValue(posSearchResult, (en.Current.Equals("")) ? "127.0.0.1" : en.Current, null);
                        }
                        lock (serachResult)
                        {
                            serachResult.Add(new PosDevice()
                            {
                                Header = posSearchResult.Header,
                                IpAdress = posSearchResult.IpAdress,
                                MechantId = posSearchResult.MechantId,
                                MerchantName = posSearchResult.MerchantName,
                                Port = posSearchResult.Port,
                                TerminalId = posSearchResult.TerminalId
                            });//ADD SEARCHED POS's TO PosList
                        }
                    }
                    return serachResult.ToArray();
                }
                catch (Exception ex)
                {
                    StreamWriter TextPcPosFile = File.AppendText(LogPath);
                    try
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), TextPcPosFile);
                    }
                    finally
                    {
                        TextPcPosFile.Dispose();
                    }
                    return serachResult.ToArray();
                }
            }, "SearchPos");
        }

        UdpClient searchClient;
        public Job<IEnumerable<PosDevice>> SearchPcPos(int port, int timeOut)
        {
            cancelSearch = new JobCancellationTokenSource();
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                List<PosDevice> serachResult = new List<PosDevice>();
                try
                {
                    SearchPos(port, serachResult, cancelSearch).Wait(timeOut);
                    serachResult = Utility.Copy(serachResult);

                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResult));
                    }

                    CleanSearchOperation();


                    return serachResult != null ? Utility.Distinct(serachResult) : Utility.Empty<PosDevice>();
                }
                catch (Exception ex)
                {
                    cancelSearch.Cancel();
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResult));
                    }
                    CleanSearchOperation();
                    StreamWriter TextPcPosFile = File.AppendText(LogPath);
                    try
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), TextPcPosFile);
                    }
                    finally
                    {
                        TextPcPosFile.Dispose();
                    }
                    return serachResult != null ? Utility.Distinct(serachResult) : Utility.Empty<PosDevice>(); ;
                }
            }, "SearchPcPos");
        }

        public Job<IEnumerable<PosDevice>> SearchPcPosByMerchantName(int port,
            int timeOut, string merchantName)
        {
            string convertedMerchantName = ConvertEnToFaString(merchantName);
            cancelSearch = new JobCancellationTokenSource();
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                List<PosDevice> serachResult = new List<PosDevice>();
                List<PosDevice> serachResultTemp = null;
                try
                {
                    SearchPos(port, serachResult, cancelSearch).Wait(timeOut);
                    serachResult = Utility.Copy(serachResult);
                    serachResultTemp = serachResult.FindAll(devices => devices.MerchantName.Equals(convertedMerchantName));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
                catch (Exception ex)
                {
                    serachResultTemp = serachResult.FindAll(devices => devices.MerchantName.Equals(convertedMerchantName));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    StreamWriter TextPcPosFile = File.AppendText(LogPath);
                    try
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), TextPcPosFile);
                    }
                    finally
                    {
                        TextPcPosFile.Dispose();
                    }
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
            }, "SearchPcPosByMerchantName");
        }

        private String ConvertEnToFaString(String merchantName)
        {
            char[] farsiCharArray = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            char[] englishCharArray = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

            String convertedMerchantName = merchantName;
            foreach (char englishChar in englishCharArray)
            {
                convertedMerchantName = convertedMerchantName.Replace(englishChar,
                    farsiCharArray[Convert.ToInt32(englishChar) - '0']);
            }
            return convertedMerchantName;
        }

        public Job<IEnumerable<PosDevice>> SearchPcPosByIp(int port,
            int timeOut, string Ip)
        {
            cancelSearch = new JobCancellationTokenSource();
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                List<PosDevice> serachResult = new List<PosDevice>();
                List<PosDevice> serachResultTemp = null;
                try
                {
                    SearchPos(port, serachResult, cancelSearch).Wait(timeOut);
                    serachResult = Utility.Copy(serachResult);
                    serachResultTemp = (serachResult.FindAll(devices => devices.IpAdress.Equals(Ip)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
                catch (OperationCanceledException ex)
                {
                    serachResultTemp = (serachResult.FindAll(devices => devices.IpAdress.Equals(Ip)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    StreamWriter TextPcPosFile = File.AppendText(LogPath);
                    try
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), TextPcPosFile);
                    }
                    finally
                    {
                        TextPcPosFile.Dispose();
                    }
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
            }, "SearchPcPosByIp");
        }

        public Job<IEnumerable<PosDevice>> SearchPcPosByTerminalId(int port,
            int timeOut, string TerminalId)
        {
            cancelSearch = new JobCancellationTokenSource();
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                List<PosDevice> serachResult = new List<PosDevice>();
                List<PosDevice> serachResultTemp = null;
                try
                {
                    SearchPos(port, serachResult, cancelSearch).Wait(timeOut);
                    serachResult = Utility.Copy(serachResult);
                    serachResultTemp = (serachResult.FindAll(devices => devices.TerminalId.Equals(TerminalId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
                catch (OperationCanceledException ex)
                {
                    serachResultTemp = (serachResult.FindAll(devices => devices.TerminalId.Equals(TerminalId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    StreamWriter TextPcPosFile = File.AppendText(LogPath);
                    try
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), TextPcPosFile);
                    }
                    finally
                    {
                        TextPcPosFile.Dispose();
                    }
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
            }, "SearchPcPosByTerminalId");
        }

        public Job<IEnumerable<PosDevice>> SearchPcPosByMerchantId(int port,
            int timeOut, String MerchantId)
        {
            cancelSearch = new JobCancellationTokenSource();
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                List<PosDevice> serachResult = new List<PosDevice>();
                List<PosDevice> serachResultTemp = null;
                try
                {
                    SearchPos(port, serachResult, cancelSearch).Wait(timeOut);
                    serachResult = Utility.Copy(serachResult);
                    serachResultTemp = (serachResult.FindAll(devices => devices.MechantId.Equals(MerchantId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
                catch (OperationCanceledException ex)
                {
                    serachResultTemp = (serachResult.FindAll(devices => devices.MechantId.Equals(MerchantId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Utility.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    StreamWriter TextPcPosFile = File.AppendText(LogPath);
                    try
                    {
                        Utility.LogPcPos("Exception Message : " + ex.Message + '\r' + ex.StackTrace.ToString(), TextPcPosFile);
                    }
                    finally
                    {
                        TextPcPosFile.Dispose();
                    }
                    return serachResultTemp != null ? Utility.Distinct(serachResultTemp) : Utility.Empty<PosDevice>();
                }
            }, "SearchPcPosByMerchant");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
                disposed = true;
        }
    }
}
