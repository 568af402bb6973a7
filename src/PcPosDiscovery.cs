/*
 * Finds payment terminals on the local network by listening for UDP announcements on a given port.
 * Each public Search method starts a job that runs SearchPos for up to timeOut milliseconds, then
 * snapshots the devices gathered so far. Where asked, it filters them by merchant name, IP,
 * terminal ID or merchant ID, raises OnSearchPcPos with the distinct matches and returns the same
 * set. SearchPos and the public methods share the growing list under a lock, and share the
 * searchClient socket and cancelSearch token through instance fields, which CleanSearchOperation
 * closes and clears when a search ends. Exceptions are appended to a log file under the roaming
 * application-data folder.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;

namespace PcPosDll
{
    public class PcPosDiscovery : IDisposable
    {
        public delegate void SearchPcPosResult<T>(object sender, T e);

        /// <summary>
        /// Raised on the search job's thread, just before the job returns, with the same distinct
        /// devices it returns. The handled-exception paths raise it too, with whatever was gathered
        /// by then.
        /// </summary>
        public event SearchPcPosResult<IEnumerable<PosDevice>> OnSearchPcPos;

        private string LogPath;
        private bool disposed = false;

        public PcPosDiscovery()
        {
            // Sets the app-domain value named DataDirectory to the roaming application-data
            // folder, the same root the log file lives under.
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Full path of the log file that every catch block appends to through
            // Utility.LogPcPos; it names a file, not a folder.
            LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Sadad\PcPos\Log\" + "PcPosDllLog.Dat";
            //If Log Directory notExist,create directory
            if (!System.IO.Directory.Exists(LogPath + @"\..\"))
            {
                // Appending \..\ to the file path names its parent folder, so this creates the Log
                // directory; without it File.AppendText in the catch blocks would throw
                // DirectoryNotFoundException on a first run.
                System.IO.Directory.CreateDirectory(LogPath + @"\..\");
            }
        }

        /// <summary>
        /// Token of the most recent search. Each public Search method replaces it, and
        /// CleanSearchOperation disposes and clears it, so it is null before the first search and
        /// after one finishes.
        /// </summary>
        private JobCancellationTokenSource cancelSearch;

        /// <summary>
        /// Releases the shared state of the search that just ended. Closing searchClient makes a
        /// UdpClient.Receive still blocked inside SearchPos throw, since that receive can outlive
        /// the caller's timed Wait.
        /// </summary>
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

        /// <summary>
        /// Cancels the current search's token, which SearchPos's loop checks before each receive
        /// and passes to its Wait. With no search in progress cancelSearch is null and this call
        /// throws NullReferenceException.
        /// </summary>
        public void AborSearchOperation()
        {
            cancelSearch.Cancel();
        }

        /// <summary>
        /// Collects announcements into serachResult until the token is cancelled or an exception
        /// ends the loop, then returns a snapshot array. The list belongs to the caller, which
        /// reads it while this job may still be adding, so every Add happens under
        /// lock(serachResult), the same lock Utility.Copy takes.
        /// </summary>
        public Job<IEnumerable<PosDevice>> SearchPos(int port, List<PosDevice> serachResult, JobCancellationTokenSource cancelSearch)
        {
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                try
                {
                    PosDevice posSearchResult = new PosDevice();

                    // Binds to the port on all local addresses and stores the socket in the shared
                    // field so CleanSearchOperation can close it. A port that cannot be bound
                    // makes this throw, and the catch below logs it and returns an empty array.
                    searchClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));

                    while (!cancelSearch.IsCancellationRequested)
                    {
                        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, port);

                        // Receive blocks, so it runs in its own job and is awaited with the token,
                        // letting a cancellation end the wait instead of waiting for the next
                        // datagram.
                        var receiveCommand = Job.Run(() =>
                        {
                            return searchClient.Receive(ref remoteEP);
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
                            // posSearchResult is one object reused for every datagram, so a fresh
                            // PosDevice carrying its values is added. Repeated announcements from
                            // one device are each added here and are only collapsed later by
                            // Enumerable.Distinct in the callers.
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
                    // Any failure, including cancellation surfacing as an exception, is logged,
                    // and the devices gathered so far are still returned. The writer is disposed
                    // in finally so the log file is not left open if logging throws.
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
        /// <summary>
        /// Searches for timeOut milliseconds and returns every distinct device heard. The token is
        /// created before the job starts, so AborSearchOperation can cancel it as soon as this
        /// method returns.
        /// </summary>
        public Job<IEnumerable<PosDevice>> SearchPcPos(int port, int timeOut)
        {
            cancelSearch = new JobCancellationTokenSource();
            return Job.Run<IEnumerable<PosDevice>>(() =>
            {
                List<PosDevice> serachResult = new List<PosDevice>();
                try
                {
                    // Wait's result is ignored, because the devices are read from the shared list.
                    // SearchPos may still be adding to that list, hence the locked copy on the
                    // next line.
                    SearchPos(port, serachResult, cancelSearch).Wait(timeOut);
                    // Copy takes the same lock SearchPos adds under, so the snapshot never sees a
                    // half-finished Add, and datagrams arriving later do not change what is
                    // returned.
                    serachResult = Utility.Copy(serachResult);

                    if (OnSearchPcPos != null)
                    {
                        // Distinct uses PosDevice's Equals and GetHashCode to drop repeated
                        // announcements.
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResult));
                    }

                    CleanSearchOperation();


                    return serachResult != null ? Enumerable.Distinct(serachResult) : Enumerable.Empty<PosDevice>();
                }
                catch (Exception ex)
                {
                    // Cancels first so SearchPos stops at its next check. The event and the result
                    // then use the list without taking a locked copy.
                    cancelSearch.Cancel();
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResult));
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
                    return serachResult != null ? Enumerable.Distinct(serachResult) : Enumerable.Empty<PosDevice>();
                }
            }, "SearchPcPos");
        }

        public Job<IEnumerable<PosDevice>> SearchPcPosByMerchantName(int port,
            int timeOut, string merchantName)
        {
            // Digits are converted before the job starts, so the name is matched as written with
            // Persian digits.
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
                    // Exact, case-sensitive match on the converted name.
                    serachResultTemp = serachResult.FindAll(devices => devices.MerchantName.Equals(convertedMerchantName));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
                }
                catch (Exception ex)
                {
                    serachResultTemp = serachResult.FindAll(devices => devices.MerchantName.Equals(convertedMerchantName));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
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
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
                }
            }, "SearchPcPosByMerchantName");
        }

        /// <summary>
        /// Replaces each ASCII digit with the Persian digit at the same index: for '7',
        /// Convert.ToInt32('7') - '0' is 55 - 48 = 7, which picks '۷'. Other characters pass
        /// unchanged, so "Shop 12" becomes "Shop ۱۲".
        /// </summary>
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
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
                }
                catch (OperationCanceledException ex)
                {
                    serachResultTemp = (serachResult.FindAll(devices => devices.IpAdress.Equals(Ip)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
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
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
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
                    // TerminalId is compared exactly; otherwise this follows SearchPcPosByIp,
                    // including handling only OperationCanceledException.
                    serachResultTemp = (serachResult.FindAll(devices => devices.TerminalId.Equals(TerminalId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
                }
                catch (OperationCanceledException ex)
                {
                    serachResultTemp = (serachResult.FindAll(devices => devices.TerminalId.Equals(TerminalId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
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
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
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
                    // The merchant ID is compared exactly, with the same flow and exception
                    // handling as SearchPcPosByIp.
                    serachResultTemp = (serachResult.FindAll(devices => devices.MechantId.Equals(MerchantId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
                    }
                    CleanSearchOperation();
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
                }
                catch (OperationCanceledException ex)
                {
                    serachResultTemp = (serachResult.FindAll(devices => devices.MechantId.Equals(MerchantId)));
                    if (OnSearchPcPos != null)
                    {
                        OnSearchPcPos.Invoke(this, Enumerable.Distinct(serachResultTemp));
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
                    return serachResultTemp != null ? Enumerable.Distinct(serachResultTemp) : Enumerable.Empty<PosDevice>();
                }
            }, "SearchPcPosByMerchant");
        }

        /// <summary>
        /// Dispose(bool) only records the disposed flag. The socket and token are released by
        /// CleanSearchOperation when each search ends, not here.
        /// </summary>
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
