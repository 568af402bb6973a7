// A stand-in for the card-payment POS terminal that PcPosDll drives: not a terminal, only enough
// of one to let the library's own code run over loopback. It answers the framed STX/ETX/LRC
// protocol on TCP (decrypting frames of version "001" with the key derived from its serial
// number), plays the card holder after a set time, and announces itself over UDP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PosTerminalStub
{
    public class PosTerminal
    {
        const byte Stx = 0x02, Etx = 0x03, Eot = 0x04, Enq = 0x05, Ack = 0x06, Nack = 0x15, Request = 0x11, Response = 0x12;

        public string Ip = "127.0.0.1";
        public int Port = 9101;
        public string SerialNo = "";
        public string TerminalId = "12345678";
        public string MerchantId = "000000000012345";
        public string MerchantName = "Shop";
        public string CardNo = "6037991234567890";
        public int HolderTime = 2000;
        public bool HolderCancels;
        public int DiscoveryPort;
        public string DiscoveryHost = "127.0.0.1";
        public System.IO.TextWriter Screen = Console.Out;

        TcpListener listener;
        UdpClient announcer;
        volatile bool stopped;
        int transactionNo;

        public static void Main(string[] args)
        {
            PosTerminal terminal = new PosTerminal();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--ip": terminal.Ip = args[++i]; break;
                    case "--port": terminal.Port = int.Parse(args[++i]); break;
                    case "--serial": terminal.SerialNo = args[++i]; break;
                    case "--terminal": terminal.TerminalId = args[++i]; break;
                    case "--merchant": terminal.MerchantId = args[++i]; break;
                    case "--name": terminal.MerchantName = args[++i]; break;
                    case "--card": terminal.CardNo = args[++i]; break;
                    case "--holder-time": terminal.HolderTime = int.Parse(args[++i]); break;
                    case "--cancel": terminal.HolderCancels = true; break;
                    case "--discovery-port": terminal.DiscoveryPort = int.Parse(args[++i]); break;
                    case "--discovery-host": terminal.DiscoveryHost = args[++i]; break;
                    default: Console.Error.WriteLine("unknown setting " + args[i]); return;
                }
            }
            terminal.Start();
            Console.WriteLine("POS terminal stand-in on " + terminal.Ip + ":" + terminal.Port + "; Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Parse(Ip), Port);
            listener.Start();
            Run(() =>
            {
                while (!stopped)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() => Serve(client));
                }
            });
            if (DiscoveryPort > 0)
            {
                announcer = new UdpClient();
                byte[] announcement = Encoding.UTF8.GetBytes(string.Join(":", "PCPOS", MerchantName, Ip, Port.ToString(), TerminalId, MerchantId));
                Run(() =>
                {
                    while (!stopped)
                    {
                        announcer.Send(announcement, announcement.Length, DiscoveryHost, DiscoveryPort);
                        Thread.Sleep(200);
                    }
                });
            }
        }

        public void Stop()
        {
            stopped = true;
            listener.Stop();
            if (announcer != null)
            {
                announcer.Close();
            }
        }

        static void Run(ThreadStart action)
        {
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                    // the socket was closed under it: the stand-in stops, or the PC left
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte type;
                    byte[] data = ReadFrame(stream, out type);
                    if (data == null)
                    {
                        Show("frame refused: NACK");
                        Write(stream, Nack, new byte[0]);
                    }
                    else if (type == Enq)
                    {
                        Write(stream, Ack, new byte[0]);
                    }
                    else if (type == Request)
                    {
                        Write(stream, Ack, new byte[0]);
                        Transact(client, stream, data);
                        return;
                    }
                    else if (type == Eot)
                    {
                        Show("EOT from the PC");
                        return;
                    }
                }
            }
        }

        void Transact(TcpClient client, NetworkStream stream, byte[] request)
        {
            string text = Encoding.ASCII.GetString(request);
            string amount = text.Substring(0, 13).Trim('\0', ' ');
            string processingCode = text.Substring(31, 6);
            Show("Amount " + amount + ", invoice " + text.Substring(13, 10).Trim() + ", function " + text.Substring(23, 4).Trim()
                + ", message " + text.Substring(27, 4) + ", processing " + processingCode);
            int index = 38;
            for (int i = 0; i < 8; i++)
            {
                if ((request[37] & (1 << i)) != 0)
                {
                    int length = int.Parse(text.Substring(index, 3));
                    Show("Option " + (i + 1) + ": " + text.Substring(index + 3, length));
                    index += 3 + length;
                }
            }
            DateTime deadline = DateTime.Now.AddMilliseconds(HolderTime);
            for (TimeSpan left; (left = deadline - DateTime.Now) > TimeSpan.Zero; )
            {
                byte type;
                if (client.Client.Poll((int)left.TotalMilliseconds * 1000, SelectMode.SelectRead) && (ReadFrame(stream, out type) == null || type == Eot))
                {
                    Show("EOT from the PC: no response");
                    return;
                }
            }
            if (HolderCancels)
            {
                Show("cancelled by the card holder: EOT");
                Write(stream, Eot, new byte[0]);
                return;
            }
            int number = Interlocked.Increment(ref transactionNo);
            PersianCalendar calendar = new PersianCalendar();
            DateTime now = DateTime.Now;
            List<byte> response = new List<byte>();
            response.AddRange(Field("00", 4));
            response.AddRange(Field(amount, 13));
            response.AddRange(Field(CardNo, 17));
            response.AddRange(Field(processingCode, 7));
            response.AddRange(Field(number.ToString("D6"), 7));
            response.AddRange(Field("", 6));
            foreach (int part in new[] { calendar.GetYear(now), calendar.GetMonth(now), (int)now.DayOfWeek, calendar.GetDayOfMonth(now), now.Hour, now.Minute, now.Second, now.Millisecond })
            {
                response.AddRange(BitConverter.GetBytes((short)part));
            }
            response.AddRange(Field(number.ToString("D12"), 13));
            response.AddRange(Field((number * 7919 % 1000000).ToString("D6"), 7));
            response.AddRange(Field(TerminalId, 9));
            response.AddRange(Field(MerchantId, 16));
            response.AddRange(Field("", 30));
            Show("approved: transaction " + number);
            Write(stream, Response, response.ToArray());
            byte answer;
            if (ReadFrame(stream, out answer) == null || answer != Ack)
            {
                Show("no ACK for the response");
            }
        }

        void Show(string line)
        {
            lock (Screen)
            {
                Screen.WriteLine(line);
                Screen.Flush();
            }
        }

        static byte[] Field(string value, int width)
        {
            return Encoding.Unicode.GetBytes(value.PadRight(width, '\0').Substring(0, width));
        }

        static byte Lrc(IEnumerable<byte> bytes)
        {
            return bytes.Aggregate(Etx, (lrc, value) => (byte)(lrc ^ value));
        }

        // Returns the frame's payload, or null for a frame that fails its checks; throws once the PC has closed.
        byte[] ReadFrame(NetworkStream stream, out byte type)
        {
            type = 0;
            while (ReadExactly(stream, 1)[0] != Stx)
            {
            }
            byte[] lengthField = ReadExactly(stream, 3);
            int length;
            if (!int.TryParse(Encoding.ASCII.GetString(lengthField), out length) || length < 6)
            {
                return null;
            }
            byte[] rest = ReadExactly(stream, length);
            string version = Encoding.ASCII.GetString(rest, 0, 3);
            type = rest[3];
            byte[] data = rest.Skip(4).Take(length - 6).ToArray();
            if (rest[length - 2] != Etx || rest[length - 1] != Lrc(lengthField.Concat(rest.Take(length - 2))))
            {
                return null;
            }
            if (version != "001")
            {
                return data;
            }
            if (SerialNo == "" || data.Length % 8 != 0)
            {
                return null;
            }
            byte[] key = new byte[16];
            byte[] serial = Encoding.ASCII.GetBytes(SerialNo.ToLower().PadRight(16, ' '));
            for (int j = 0; j < 16; j++)
            {
                key[j] = (byte)((j + 1) * serial[j]);
            }
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.None };
            byte[] plain = tdes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
            int inner;
            if (!int.TryParse(Encoding.ASCII.GetString(plain, 0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out inner) || inner + 4 > plain.Length)
            {
                return null;
            }
            byte[] payload = plain.Skip(3).Take(inner).ToArray();
            return plain[3 + inner] == Lrc(payload) ? payload : null;
        }

        static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, got; read < count; read += got)
            {
                if ((got = stream.Read(buffer, read, count - read)) == 0)
                {
                    throw new System.IO.EndOfStreamException();
                }
            }
            return buffer;
        }

        static void Write(NetworkStream stream, byte type, byte[] data)
        {
            List<byte> frame = new List<byte> { Stx };
            frame.AddRange(Encoding.ASCII.GetBytes((data.Length + 6).ToString().PadLeft(3, ' ')));
            frame.AddRange(Encoding.ASCII.GetBytes("000"));
            frame.Add(type);
            frame.AddRange(data);
            byte lrc = Lrc(frame.Skip(1));
            frame.Add(Etx);
            frame.Add(lrc);
            stream.Write(frame.ToArray(), 0, frame.Count);
        }
    }
}
