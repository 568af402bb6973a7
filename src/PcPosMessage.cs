/*
 * Builds, checks and exchanges framed messages with a POS device over TCP. CreatePcPosFrame wraps
 * a payload as start byte, three-character ASCII length, three-character version, type byte,
 * payload, end byte and an XOR check byte from CalLrc, optionally encrypting the payload first;
 * CheckPcPosFrame reverses this into an error code, a packet type and a payload. Connect opens the
 * stream, Send writes a frame and waits for an Ack, and Receive waits for a Response and answers
 * with Ack or Nack frames. Each of the three runs on a Job and makes one attempt per entry of its
 * Timeout array. IsHnadShakeOn is set by incoming frames, while PcPosMessageVersion and
 * PosSerialNo shape the Ack and Nack frames that Receive sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace PcPosDll
{
    /// <summary>
    /// Holds no connection of its own: every stream is passed in by the caller, so one instance can
    /// serve several streams, but the public fields below apply to all of them.
    /// </summary>
    public class PcPosMessage : IDisposable
    {
        /// <summary>
        /// Set to true by CheckPcPosFrame whenever a valid frame carries a version other than
        /// FrameVersion.Khadamat; a Khadamat frame leaves the current value as it was, and nothing
        /// in this class resets it.
        /// </summary>
        public bool IsHnadShakeOn { get; set; }
        /// <summary>
        /// Version written into the Ack and Nack frames that Receive builds; with
        /// FrameVersion.BelrotorEncryption those frames are encrypted using PosSerialNo, and a
        /// value CreatePcPosFrame does not handle turns them into empty arrays.
        /// </summary>
        public string PcPosMessageVersion = FrameVersion.Belrotor;
        /// <summary>
        /// Set by Dispose and read only there, so the other methods keep working after disposal.
        /// </summary>
        bool disposed = false;
        /// <summary>
        /// Source of the encryption key; read only when the frame version is
        /// FrameVersion.BelrotorEncryption, and then it must yield at least 16 ASCII bytes.
        /// </summary>
        public string PosSerialNo;

        /// <summary>
        /// Validates one frame and returns (error, type, payload). With the FramePduLen widths the
        /// layout is Stx at index 0, length field at 1-3, version at 4-6, type at 7, payload from
        /// 8, Etx at PduLen+2 and the check byte at PduLen+3, so a whole frame is PduLen+4 bytes
        /// long.
        /// </summary>
        private Tuple<PacketError, PacketType, byte[]> CheckPcPosFrame(byte[] InBuffer)
        {
            try
            {
                int PduLen = 0;
                List<byte> sInBuffer = new List<byte>();

                // Drops every byte before the first start byte so leading noise is tolerated; with
                // no start byte at all the list stays empty.
                sInBuffer.AddRange(Enumerable.SkipWhile<byte>(InBuffer, value => value != (byte)PacketType.Stx));
                if (sInBuffer.Count == 0)
                {
                    return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSyncError, PacketType.Unkonwn, new byte[0]);
                }
                // Needs the three-character length field (int.TryParse accepts the leading spaces
                // CreatePcPosFrame pads with), a PduLen of at least 6 for version, type, footer
                // and check byte, and enough bytes for the whole frame; anything else, including a
                // frame split across reads, is MsgLenError. Bytes after the frame are ignored.
                if (sInBuffer.Count >= FramePduLen.Header + FramePduLen.Length && int.TryParse(Encoding.ASCII.GetString(sInBuffer.GetRange(FramePduLen.Header, FramePduLen.Length).ToArray()), out PduLen)
                    && PduLen >= FramePduLen.Version + FramePduLen.PacketType + FramePduLen.Footer + FramePduLen.Lrc && sInBuffer.Count >= FramePduLen.Header + FramePduLen.Length + PduLen)
                {
                    // Footer check: a 10-byte payload gives PduLen 16 and a 20-byte frame, and the
                    // Etx must sit at index 4 + 16 - 2 = 18.
                    if ((!sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + (PduLen) - FramePduLen.Footer - FramePduLen.Lrc, FramePduLen.Footer).ToArray().GetValue(0).Equals((byte)PacketType.Etx)))
                    {
                        return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgFooterError, PacketType.Unkonwn, new byte[0]);
                    }
                    // The check byte at index PduLen+3 must equal CalLrc over indices 1 to
                    // PduLen+1 (length field, version, type and payload), with Etx folded in by
                    // CalLrc itself; for PduLen 16 that is indices 1 to 17 compared against index
                    // 19.
                    if (!sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + (PduLen) - FramePduLen.Footer, FramePduLen.Lrc).ToArray().GetValue(0).Equals(CalLrc(sInBuffer.GetRange(FramePduLen.Header, (PduLen) + FramePduLen.Length - FramePduLen.Lrc - FramePduLen.Footer).ToArray())))
                    {
                        return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgLrcError, PacketType.Unkonwn, new byte[0]);
                    }

                    // Three ASCII version characters directly after the length field.
                    List<byte> Version = sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length, FramePduLen.Version);
                    // Only frames that passed the length, footer and check-byte tests get here, so
                    // a corrupt frame never changes IsHnadShakeOn.
                    if (!Encoding.ASCII.GetString(Version.ToArray()).Equals(FrameVersion.Khadamat))
                    {
                        IsHnadShakeOn = true;

                    }
                    else if (!Encoding.ASCII.GetString(Version.ToArray()).Equals(FrameVersion.Khadamat))
                    {
                        IsHnadShakeOn = false;
                    }

                    // The single type byte at index 7 selects a case; a byte that matches none of
                    // the listed PacketType values falls out of the switch and ends as
                    // MsgSyncError.
                    List<byte> ptype = sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version, FramePduLen.PacketType);

                    switch ((byte)ptype.ToArray().GetValue(0))
                    {
                        // Ack and Response return exactly the payload, PduLen - 6 bytes from index
                        // 8, so PduLen 16 yields 10 bytes and an empty Ack yields an empty array.
                        case (byte)PacketType.Ack:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Ack, sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, (PduLen - FramePduLen.Lrc - FramePduLen.Footer - FramePduLen.Version - FramePduLen.PacketType)).ToArray());

                        // Every other type takes PduLen - 4 bytes from index 8, so the returned
                        // array also ends with the Etx and check byte; for PduLen 16 that is 12
                        // bytes.
                        case (byte)PacketType.Etx:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Etx, sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, PduLen - FramePduLen.PacketType - FramePduLen.Version).ToArray());

                        case (byte)PacketType.Stx:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Stx, sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, PduLen - FramePduLen.PacketType - FramePduLen.Version).ToArray());

                        case (byte)PacketType.Nack:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Nack, sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, (PduLen) - FramePduLen.PacketType - FramePduLen.Version).ToArray());

                        case (byte)PacketType.Request:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Request, sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, (PduLen) - FramePduLen.PacketType - FramePduLen.Version).ToArray());

                        case (byte)PacketType.Response:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Response, sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, PduLen - FramePduLen.Lrc - FramePduLen.Footer - FramePduLen.Version - FramePduLen.PacketType).ToArray());

                        case (byte)PacketType.Eot:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Eot, sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, (PduLen) - FramePduLen.PacketType - FramePduLen.Version).ToArray());

                        case (byte)PacketType.Inm:
                            return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSuccessError, PacketType.Inm, (sInBuffer.GetRange(FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType, (PduLen) - FramePduLen.PacketType - FramePduLen.Version).ToArray()));


                        default:
                            break;
                    }
                }
                else
                {
                    return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgLenError, PacketType.Unkonwn, new byte[0]);
                }
                // Reached only when the type byte matched no case.
                return new  Tuple<PacketError, PacketType, byte[]>(PacketError.MsgSyncError, PacketType.Unkonwn, new byte[0]);
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// XORs every byte of Buffer and then the Etx byte, so the footer is covered without being
        /// passed in; an empty buffer yields the Etx value itself. Each step is cast to byte,
        /// keeping XResult within 0 to 255.
        /// </summary>
        private byte CalLrc(byte[] Buffer)
        {
            try
            {
                int Count = Buffer.Length;
                int XResult = 0;

                for (int i = 0; i < Count; i++)
                {
                    XResult = (byte)(XResult ^ (byte)Buffer.GetValue(i));
                }
                XResult = (byte)(XResult ^ (byte)PacketType.Etx);
                return ((byte)(XResult & 0xFF));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a frame around inBuffer. The length field is 6 plus the payload size (version 3,
        /// type 1, Etx 1, check byte 1) in decimal, left-padded with spaces to three characters; a
        /// payload over 993 bytes makes it longer than three characters and shifts every later
        /// offset. A version other than the two handled values returns an empty array.
        /// </summary>
        public byte[] CreatePcPosFrame(byte[] inBuffer, PacketType type, string SerialNo, string version = FrameVersion.Belrotor)
        {

            try
            {
                // Key receives the derived 16-byte TripleDES key; key holds the fixed multipliers
                // that are combined with the serial number below.
                byte[] Key ;
                List<byte> key = new List<byte>();
                Key = new byte[16];

                key.AddRange(new byte[]{0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 });
                List<byte> buffer = new List<byte>();
                List<byte> pduFrame = new List<byte>();

                // Encrypted variant: the plain text is a zero-padded three-digit payload length,
                // the payload and CalLrc of the payload, so 10 payload bytes give 3 + 10 + 1 = 14
                // bytes.
                if (version.Equals(FrameVersion.BelrotorEncryption))
                {
                    byte[] serialNoBytes = Encoding.ASCII.GetBytes(SerialNo);

                    buffer.AddRange(Encoding.ASCII.GetBytes(inBuffer.Length.ToString("000")));
                    buffer.AddRange(inBuffer);
                    buffer.Add(CalLrc(inBuffer));

                    // Each key byte is the multiplier times the serial byte at the same position,
                    // truncated to 8 bits; SerialNo must give at least 16 ASCII bytes or the
                    // indexing throws, and bytes beyond 16 have no effect.
                    for (int j = 0; j < 16; j++)
                    {
                        Key[j] = (byte)(key[j] * serialNoBytes[j]);
                    }
                    // Zero padding rounds the plain text up to the 8-byte block size, so 14 bytes
                    // encrypt to 16; the inner three-digit length is the only record of how many
                    // of them are real.
                    TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                    tdes.Key = Key;
                    tdes.Mode = CipherMode.ECB;
                    tdes.Padding = PaddingMode.Zeros;
                    ICryptoTransform cTransform = tdes.CreateEncryptor();
                    //Encrypt 
                    byte[] resultArray = cTransform.TransformFinalBlock(buffer.ToArray(), 0, buffer.ToArray().Length);
                    pduFrame.Add(((byte)PacketType.Stx));
                    // The length field counts the cipher text, so 16 encrypted bytes give a length
                    // of 22.
                    pduFrame.AddRange(Encoding.ASCII.GetBytes(((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer) + FramePduLen.Footer + resultArray.Length).ToString().PadLeft(FramePduLen.Length,' ')));
                    pduFrame.AddRange(Encoding.ASCII.GetBytes(version));
                    pduFrame.Add((byte)type);
                    pduFrame.AddRange(resultArray);
                    pduFrame.Add((byte)PacketType.Etx);
                    // Check byte over the length field through the cipher text, Stx and Etx
                    // excluded, which is the same range CheckPcPosFrame recomputes.
                    pduFrame.Add(CalLrc(pduFrame.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + resultArray.Length).ToArray()));
                    return pduFrame.ToArray();
                }
                else if (version.Equals(FrameVersion.Belrotor))
                {
                    // Plain variant with the same layout and inBuffer as the payload: 10 bytes
                    // give the length field " 16" and a 20-byte frame.
                    pduFrame.Add(((byte)PacketType.Stx));
                    pduFrame.AddRange(Encoding.ASCII.GetBytes(((FramePduLen.Version + FramePduLen.Lrc + FramePduLen.Footer) + FramePduLen.Footer + inBuffer.Length).ToString().PadLeft(FramePduLen.Length,' ')));
                    pduFrame.AddRange(Encoding.ASCII.GetBytes(version));
                    pduFrame.Add((byte)type);
                    pduFrame.AddRange(inBuffer);
                    pduFrame.Add((byte)PacketType.Etx);
                    pduFrame.Add(CalLrc(pduFrame.GetRange(FramePduLen.Header, FramePduLen.Length + FramePduLen.Version + FramePduLen.PacketType + inBuffer.Length).ToArray()));


                    return pduFrame.ToArray();
                }
                else
                {
                    return pduFrame.ToArray();
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        #region Connect
        /// <summary>
        /// Opens a TCP connection with one attempt per Timeout entry, each waiting Timeout[i] for a
        /// new TcpClient's Connect job. Returns Success with the client's stream, CanceledByClient
        /// when the wait was cancelled or the connect job faulted, and NoResponse once every
        /// attempt has timed out or when Timeout is empty. The returned stream belongs to the
        /// caller.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, NetworkStream>> Connect(IPEndPoint EndPoint, int[] Timeout, JobCancellationTokenSource Cancel)
        {

            var job = Job.Run<Tuple<FrameExchangeResponse, NetworkStream>>(delegate ()
            {
                try
                {
                    int i;
                    Boolean Success;

                    for (i = 0; i < Timeout.Length; i++)
                    {
                        TcpClient Connection = new TcpClient();

                        // A fresh client per attempt, because a client that timed out is closed
                        // before the next try.
                        Job Task = Job.Run(() => Connection.Connect(EndPoint.Address, EndPoint.Port), "  Connection.Connect" + i, null);

                        Success = Task.Wait(Timeout[i], Cancel);
                        if (Success)
                        {
                            // A wait reported as successful whose job has not completed moves to
                            // the next attempt instead of handing out an unconnected stream.
                            if (!Task.IsCompleted)
                            {
                                continue;
                            }
                            return new Tuple<FrameExchangeResponse, NetworkStream>(FrameExchangeResponse.Success, Connection.GetStream());
                        }
                        else
                        {
                            if (Task.IsCanceled)
                            {
                                return new Tuple<FrameExchangeResponse, NetworkStream>(FrameExchangeResponse.CanceledByClient, null);
                            }
                            else if (Task.IsFaulted)
                            {
                                return new Tuple<FrameExchangeResponse, NetworkStream>(FrameExchangeResponse.CanceledByClient, null);
                            }
                            else if (Task.IsTimeOut)
                            {
                                Connection.Close();
                            }
                        }
                    }
                    return new Tuple<FrameExchangeResponse, NetworkStream>(FrameExchangeResponse.NoResponse, null);

                }
                catch (Exception)
                {
                    throw;
                }
            }, "Connect");
            return job;

        }
        #endregion

        #region Send
        /// <summary>
        /// Writes SendBuffer and, when Ack is true, reads one reply within the same Timeout[i],
        /// accepting it only if CheckPcPosFrame finds a valid Ack. Eot ends with CanceleByRemote;
        /// any other reply, a timed-out write or a timed-out read repeats the whole write on the
        /// next Timeout entry, and using up the array gives MaxRetry. Cancelled or faulted jobs
        /// give CanceledByClient.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, Byte[]>> Send(NetworkStream stream, Byte[] SendBuffer, int[] Timeout, JobCancellationTokenSource Cancel,Boolean Ack=true)
        {
            // Allocated once per call and reused by every attempt; one read takes at most 1024
            // bytes, so a longer reply fails the length check.
            Byte[] ReceiveBuffer = new Byte[1024];
            var job = Job.Run<Tuple<FrameExchangeResponse, Byte[]>>(delegate ()
            {
                try
                {

                    for (int i = 0; i < Timeout.Length; i++)
                    {


                        Job Task = Job.Run(() => stream.Write(SendBuffer, 0, SendBuffer.Length), "stream.Write" + i);
                        Boolean Success = Task.Wait(Timeout[i], Cancel);
                        if (Success)
                        {
                            // Without an Ack the write alone counts as success and the returned
                            // array is null.
                            if (!Ack)
                            {
                                return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.Success, null);
                            }
                            // A single Read returns whatever bytes have arrived, so a reply split
                            // across reads fails validation and costs one attempt.
                            Job<Int32> TaskRead = Job.Run<Int32>(() => stream.Read(ReceiveBuffer, 0, ReceiveBuffer.Length), "stream.Read + Retry");
                            Boolean SuccessRead =  TaskRead.Wait(Timeout[i], Cancel);
                            if (SuccessRead)
                            {
                                Tuple<PacketError, PacketType, byte[]> PacketReceived = CheckPcPosFrame(ReceiveBuffer.Take(TaskRead.Result).ToArray());
                                if (PacketReceived.Item1 == PacketError.MsgSuccessError && PacketReceived.Item2 == PacketType.Ack)
                                {
                                    // Returns the whole 1024-byte buffer rather than the bytes
                                    // read or the parsed payload, so its length is not the reply
                                    // size.
                                    return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.Success, ReceiveBuffer);
                                }
                                else if (PacketReceived.Item1 == PacketError.MsgSuccessError && PacketReceived.Item2 == PacketType.Eot)
                                {
                                    return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceleByRemote, ReceiveBuffer);
                                }
                                else
                                {
                                    // Invalid frames and any other packet type, Nack included,
                                    // lead to the same frame being written again.
                                    continue;
                                }
                            }
                            else
                            {
                                if (TaskRead.IsCanceled)
                                    return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceledByClient, new Byte[0]);
                                else if (TaskRead.IsFaulted)
                                    return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceledByClient, new Byte[0]);
                                else if (TaskRead.IsTimeOut)
                                    continue;
                            }
                        }
                        else
                        {
                            if (Task.IsCanceled)
                                return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceledByClient, new Byte[0]);
                            else if (Task.IsFaulted)
                                return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceledByClient, new Byte[0]);
                            else if (Task.IsTimeOut)
                                continue;

                        }

                    }
                    return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.MaxRetry, new Byte[0]);
                }
                catch (Exception)
                {
                    throw;
                }
            }, "Send");
            return job;

        }
        #endregion

        #region  Receive
        /// <summary>
        /// Waits for a Response frame with one read per Timeout entry. A valid Response is answered
        /// with an Ack, and its payload is returned once that write finishes within Timeout[i]; Eot
        /// returns CanceleByRemote with the Eot payload. Every other outcome sends a Nack and reads
        /// again, and after the last entry the result is MaxRetry.
        /// </summary>
        public Job<Tuple<FrameExchangeResponse, Byte[]>> Receive(NetworkStream Stream, Int32[] Timeout, JobCancellationTokenSource Cancel)
        {
            Byte[] ReceiveBuffer = new Byte[1024];
            var job = Job.Run<Tuple<FrameExchangeResponse, Byte[]>>(delegate ()
            {
                try
                {
                    // A null stream gives NoResponse with a null payload before any job runs.
                    if (Stream == null)
                        return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.NoResponse, null);

                    for (int i = 0; i < Timeout.Length; i++)
                    {
                        Job<Int32> Task = Job.Run<Int32>(() => Stream.Read(ReceiveBuffer, 0, ReceiveBuffer.Length), "Receive:Stream.Read");
                        Boolean Success = Task.Wait(Timeout[i], Cancel);
                        if (Success)
                        {
                            // Take limits validation to the bytes actually read, so bytes left in
                            // the reused buffer by an earlier read are ignored.
                            Tuple<PacketError, PacketType, byte[]> RecivedPacket = CheckPcPosFrame(ReceiveBuffer.Take(Task.Result).ToArray());
                            if (RecivedPacket.Item1 == PacketError.MsgSuccessError && RecivedPacket.Item2 == PacketType.Response)
                            {

                                // Ack and Nack frames have an empty payload and use
                                // PcPosMessageVersion and PosSerialNo, so both must be set before
                                // Receive when encryption is on.
                                byte[] MessageAck = CreatePcPosFrame(new Byte[0], PacketType.Ack, PosSerialNo, PcPosMessageVersion);

                                Job TaskWriteAck = Job.Run(() => { Stream.Write(MessageAck, 0, MessageAck.Length); }, "Receive:Stream.Write");
                                Boolean SuccessWriteAck =  TaskWriteAck.Wait(Timeout[i], Cancel);
                                if (SuccessWriteAck)
                                {
                                    return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.Success, RecivedPacket.Item3);
                                }
                                // If the Ack write does not finish in time, nothing is returned
                                // for this Response and the next attempt reads again.
                                continue;
                            }
                            else if (RecivedPacket.Item1 == PacketError.MsgSuccessError && RecivedPacket.Item2 == PacketType.Eot)
                            {
                                
                                return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceleByRemote, RecivedPacket.Item3);
                            }
                            else
                            {
                                
                                byte[] MessageNack = CreatePcPosFrame(new Byte[0], PacketType.Nack, PosSerialNo, PcPosMessageVersion);
                                Job TaskWriteNack = Job.Run(() => { Stream.Write(MessageNack, 0, MessageNack.Length); }, "Receive:Stream.Write");
                                
                                // The Nack write result is ignored; the loop moves to the next
                                // read either way.
                                TaskWriteNack.Wait(Timeout[i], Cancel);
                            }
                        }
                        else
                        {

                            // Cancellation yields a null payload while a faulted read yields an
                            // empty array, so callers need to handle both.
                            if (Task.IsCanceled)
                                return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceledByClient, null);
                            else if (Task.IsFaulted)
                                return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.CanceledByClient, new Byte[0]);
                            else if (Task.IsTimeOut)
                            {
                                // A timed-out read still sends a Nack before retrying, as does any
                                // other unsuccessful wait in the branch below.
                                byte[] MessageNack = CreatePcPosFrame(new Byte[0], PacketType.Nack, PosSerialNo, PcPosMessageVersion);
                                Job TaskWriteNack = Job.Run(() => { Stream.Write(MessageNack, 0, MessageNack.Length); },"Receive:Stream.Write");
                                TaskWriteNack.Wait(Timeout[i], Cancel);
                            }
                            else
                            {
                                byte[] MessageNack = CreatePcPosFrame(new Byte[0], PacketType.Nack, PosSerialNo, PcPosMessageVersion);
                                Job TaskWriteNack = Job.Run(() => { Stream.Write(MessageNack, 0, MessageNack.Length); }, "Receive:Stream.Write");
                                TaskWriteNack.Wait(Timeout[i], Cancel);
                            }
                        }

                    }
                    return new Tuple<FrameExchangeResponse, Byte[]>(FrameExchangeResponse.MaxRetry, new Byte[0]);
                }
                catch (Exception)
                {
                    throw;
                }
            }, "Receive");
            return job;
        }
        #endregion

        #region  Implementation of IDisposable
        /// <summary>
        /// Standard dispose pattern; no stream or socket is released here, so streams from Connect
        /// must be closed by their owner.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return at once; derived classes can override this to free resources of
        /// their own.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;


            // Indicate that the instance has been disposed.
            disposed = true;


        }
        #endregion
    }
}
