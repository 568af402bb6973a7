/*
 * Builds the request payload sent to a POS device and reads its response payload into a PosResult.
 * Request fields are kept as fixed-width ASCII text, plus eight optional length-prefixed fields
 * whose presence is tracked one bit each in BitMap; SerializeRequestData writes them in a fixed
 * order and then clears BitMap. DeSerializeResponseData reads UTF-16 text at fixed character
 * offsets, decoding an embedded binary date through ByteArrayToInt16Array and GetPersianPosDate.
 * FramePduLen and FrameVersion hold the widths and version codes used by the framing in
 * PcPosMessage.
 */
using PcPosDll;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PcPosDll
{
    /// <summary>
    /// Setters apply padding and prefixes at once, so getters return text ready to send; PadRight
    /// never shortens, so a value longer than its field widens the request and shifts every later
    /// field.
    /// </summary>
    public class PcPosPacket
    {
        private String amount = "";
        private String invoiceNumber = "";
        private String functionCode = "";
        private String messageType = "";
        private String proccessingCode = "";

        private String opt1 = "";
        private String opt2 = "";
        private String opt3 = "";
        private String opt4 = "";
        private String opt5 = "";
        private String opt6 = "";
        private String opt7 = "";
        private String opt8 = "";
        /// <summary>
        /// Bit i set means Opt(i+1) is serialized; each Opt setter sets its bit, and
        /// SerializeRequestData clears all bits after every call, so optional fields must be set
        /// again before each request even though their text is kept.
        /// </summary>
        public byte BitMap;

        public Byte PacketType { get; set; }

        /// <summary>
        /// Amount is 13 characters padded with NUL rather than spaces; the getter pads shorter
        /// values, while values of 13 or more are stored unchanged, so a 15-character amount is
        /// sent as 15 characters.
        /// </summary>
        public String Amount
        {
            get
            {
                return this.amount.PadRight(13, '\0');
            }
            set
            {
                if (value.Length >= 13)
                {
                    this.amount = value.PadRight(13, '\0');
                }
                else
                {
                    this.amount = value;
                }
            }
        }

        /// <summary>
        /// Space-padded to 10 characters on both set and get, so "123" becomes "123" plus seven
        /// spaces.
        /// </summary>
        public String InvoiceNumber
        {
            get
            {
                return this.invoiceNumber.PadRight(10, ' ');
            }
            set
            {
                this.invoiceNumber = value.PadRight(10, ' ');
            }
        }

        /// <summary>
        /// FunctionCode and MessageType (4 characters) and ProccessingCode (6) follow the same
        /// space-padding rule.
        /// </summary>
        public String FunctionCode
        {
            get
            {
                return this.functionCode.PadRight(4, ' ');
            }
            set
            {
                this.functionCode = value.PadRight(4, ' ');
            }
        }

        public String MessageType
        {
            get
            {
                return this.messageType.PadRight(4, ' ');
            }
            set
            {
                this.messageType = value.PadRight(4, ' ');
            }
        }

        public String ProccessingCode
        {
            get
            {
                return this.proccessingCode.PadRight(6, ' ');
            }
            set
            {
                this.proccessingCode = value.PadRight(6, ' ');
            }
        }

        /// <summary>
        /// Stores a three-character decimal length, left-padded with spaces, followed by the full
        /// value: "ABC" becomes "  3ABC". The length is capped at 99 but the text is not cut, so a
        /// 120-character value gets " 99" and is sent whole. An empty string still sets the bit and
        /// sends "  0"; null throws.
        /// </summary>
        public String Opt1
        {
            get
            {
                return this.opt1;
            }
            set
            {
                try
                {
                    this.opt1 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x01;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Opt2 to Opt8 use Opt1's encoding, each setting the next BitMap bit from 0x02 up to 0x80.
        /// </summary>
        public String Opt2
        {
            get
            {
                return this.opt2;
            }
            set
            {
                try
                {
                    this.opt2 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x02;
                }
                catch (Exception)
                {
                    throw;

                }
            }
        }

        public String Opt3
        {
            get
            {
                return this.opt3;
            }
            set
            {
                try
                {
                    this.opt3 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x04;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public String Opt4
        {
            get
            {
                return this.opt4;
            }
            set
            {
                try
                {
                    this.opt4 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x08;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public String Opt5
        {
            get
            {
                return this.opt5;
            }
            set
            {
                try
                {
                    this.opt5 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x10;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public String Opt6
        {
            get
            {
                return this.opt6;
            }
            set
            {
                try
                {
                    this.opt6 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x20;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt7
        {
            get
            {
                return this.opt7;
            }
            set
            {
                try
                {
                    this.opt7 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x40;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        public String Opt8
        {
            get
            {
                return this.opt8;
            }
            set
            {
                try
                {
                    this.opt8 = (value.Length <= 99 ? value.Length : 99).ToString().PadLeft(3, ' ') + value;
                    this.BitMap |= 0x80;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads consecutive byte pairs with BitConverter, so byte order follows the machine
        /// (little-endian on common hardware); the 16-byte date block gives eight shorts. An
        /// odd-length array throws on its last byte.
        /// </summary>
        public short[] ByteArrayToInt16Array(byte[] bytes)
        {
            try
            {
                short[] shorts = new short[bytes.Length / 2];
                for (int startIndex = 0; startIndex < bytes.Length; startIndex += 2)
                {
                    shorts[startIndex / 2] = BitConverter.ToInt16(bytes, startIndex);
                }
                return shorts;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Formats Date[0] as a 4-wide right-aligned year, then Date[1] and Date[3] as two-digit
        /// month and day; Date[2] is not read. The time is Date[4] right-aligned to width 2
        /// followed by two-digit Date[5] and Date[6], so 9, 5, 0 gives " 9:05:00". Fewer than seven
        /// elements throws.
        /// </summary>
        public static Tuple<String, String> GetPersianPosDate(Int16[] Date)
        {
            try
            {
                return new Tuple<String, String>(
                    string.Format("{0,4}/{1:D2}/{2:D2}", Date[0], Date[1], Date[3]),
                    string.Format("{0,2}:{1:D2}:{2:D2}", Date[4], Date[5], Date[6])
                    );
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes Amount (13), InvoiceNumber (10), FunctionCode (4), MessageType (4) and
        /// ProccessingCode (6) as ASCII, 37 bytes when no value exceeds its width, then the BitMap
        /// byte, then each flagged Opt field in bit order. Encoding.ASCII turns non-ASCII
        /// characters into '?'.
        /// </summary>
        public byte[] SerializeRequestData()
        {
            try
            {
                List<byte> buff = new List<byte>();
                {
                    buff.AddRange(Encoding.ASCII.GetBytes(this.Amount));
                    buff.AddRange(Encoding.ASCII.GetBytes(this.InvoiceNumber));
                    buff.AddRange(Encoding.ASCII.GetBytes(this.FunctionCode));
                    buff.AddRange(Encoding.ASCII.GetBytes(this.MessageType));
                    buff.AddRange(Encoding.ASCII.GetBytes(this.ProccessingCode));
                    buff.Add(this.BitMap);

                    for (int i = 0; i < 8; i++)
                    {
                        if ((this.BitMap & (0x01 << i)) != 0)
                        {
                            switch (i)
                            {
                                case 0:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt1));
                                    break;
                                case 1:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt2));
                                    break;
                                case 2:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt3));
                                    break;
                                case 3:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt4));
                                    break;
                                case 4:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt5));
                                    break;
                                case 5:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt6));
                                    break;
                                case 6:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt7));
                                    break;
                                case 7:
                                    buff.AddRange(Encoding.ASCII.GetBytes(this.Opt8));
                                    break;
                            }
                        }
                    }

                    // Because of this reset, a second call without setting Opt properties again
                    // sends BitMap 0 and no optional fields.
                    this.BitMap = 0;
                    return buff.ToArray();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Decodes Response as UTF-16 little-endian, so every character is two bytes and the
        /// offsets below count characters. The fields span 137 characters, so Response needs at
        /// least 274 bytes or GetRange throws. CardNo is assigned through PosResult's masking
        /// property.
        /// </summary>
        public PosResult DeSerializeResponseData(byte[] Response)
        {
            try
            {
                PosResult ret = new PosResult();

                List<Char> buff = new List<Char>();
                buff.AddRange(Encoding.Unicode.GetChars(Response));

                int index = 0;

                ret.ResponseCode = new String(buff.GetRange(index, 4).ToArray());
                index += 4;

                ret.Amount = new String(buff.GetRange(index, 13).ToArray());
                index += 13;

                ret.CardNo = new String(buff.GetRange(index, 17).ToArray());
                index += 17;

                ret.ProccessingCode = new String(buff.GetRange(index, 7).ToArray());
                index += 7;

                ret.TransactionNo = new String(buff.GetRange(index, 7).ToArray());
                index += 7;
                Byte[] DateByte = new byte[16];
                // Six characters after TransactionNo are skipped; the date block then starts at
                // character 54, which is byte 108.
                index += 6;
                // The date block holds eight binary 16-bit values, each read as one UTF-16
                // character; when all are zero they decode as NULs and the PC's own date and time
                // are used instead.
                if (new String(buff.GetRange(index, 8).ToArray()).Trim('\0').Length == 0)
                {
                    ret.transactionDate = Utility.GetPersianPcDate();
                    ret.TransactionTime = Utility.GetPersianPcTime();
                }
                else
                {

                    // Copies the same 16 bytes from the raw array at byte offset index * 2 and
                    // converts them to eight shorts.
                    Array.Copy(Response, (index) * 2, DateByte, 0, 16);
                    Tuple<string, string> date = GetPersianPosDate(ByteArrayToInt16Array(DateByte));
                    ret.transactionDate = date.Item1;
                    ret.TransactionTime = date.Item2;
                }
                index += 8;

                ret.RRN = new String(buff.GetRange(index, 13).ToArray());
                index += 13;

                ret.ApprovalCode = new String(buff.GetRange(index, 7).ToArray());
                index += 7;

                ret.Terminal = new String(buff.GetRange(index, 9).ToArray());
                index += 9;

                ret.Merchant = new String(buff.GetRange(index, 16).ToArray());
                index += 16;

                ret.OptionalField = new String(buff.GetRange(index, 30).ToArray());
                index += 30;

                return ret;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Byte widths of the frame parts; every offset and length check in PcPosMessage is computed
    /// from them, and since they are mutable public statics a change affects all frames in the
    /// process.
    /// </summary>
    public class FramePduLen
    {
        public FramePduLen() { }
        public static int Footer = 1;
        public static int Header = 1;
        public static int Length = 3;
        public static int Version = 3;
        public static int Sync = 1;
        public static int Lrc = 1;
        public static int PacketType = 1;
    }

    /// <summary>
    /// Three-character ASCII codes for the frame's version field: Belrotor frames carry plain
    /// payloads, BelrotorEncryption payloads are TripleDES-encrypted by CreatePcPosFrame, and
    /// Khadamat is the only received version that leaves IsHnadShakeOn unchanged.
    /// </summary>
    public class FrameVersion
    {
        public const string Belrotor = "000";
        public const string Khadamat = "300";
        public const string BelrotorEncryption = "001";
    }
}
