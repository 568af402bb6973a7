/*
 * Defines a transaction result with a masked card number and a device description that compares by
 * value.
 */
using System;
namespace PcPosDll
{
    public class PosResult : EventArgs
    {
        private string cardNo = "";

        /// <summary>
        /// Sets every public field, static or instance, to an empty string through reflection so
        /// none starts as null; any public field added later must be a string or SetValue throws.
        /// </summary>
        public PosResult()
        {
            try
            {
                System.Reflection.FieldInfo[] fis = this.GetType().GetFields();

                foreach (System.Reflection.FieldInfo fi in fis)
                {
                    fi.SetValue(this, "");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Returns the first six characters, six asterisks, then the four characters before the
        /// last one: a 17-character value shows positions 12 to 15. A non-empty value shorter than
        /// six characters throws.
        /// </summary>
        public string CardNo
        {
            get
            {
                try
                {
                    if (cardNo.Length > 0)
                    {
                        return cardNo.Substring(0, 6) + "******" + cardNo.Substring(cardNo.Length - 4 - 1, 4);
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    throw;
                }
            }
            set
            {
                cardNo = value;
            }
        }
        public String PacketType;
        public String ResponseCode;
        public String Amount;
        public String ProccessingCode;
        public String TransactionNo;
        public String TransactionTime;
        public String transactionDate;
        public String RRN;
        public String ApprovalCode;
        public String Terminal;
        public String Merchant;
        public String OptionalField;
        public String PcPosStatus;
    }

    public class PosDevice : EventArgs, IEquatable<PosDevice>
    {



        public string Header { get; set; }
        public string MerchantName { get; set; }
        public string IpAdress { get; set; }

        public string Port { get; set; }

        public string TerminalId { get; set; }
        public string MechantId { get; set; }

        /// <summary>
        /// Compares all six properties as text, and other must not be null.
        /// EqualityComparer&lt;T&gt;.Default uses this method, so hash-based collections match
        /// devices by value.
        /// </summary>
        public bool Equals(PosDevice other)
        {
            if (this.Header == other.Header && this.MerchantName == other.MerchantName && this.IpAdress == other.IpAdress && this.Port == other.Port && this.TerminalId == other.TerminalId && this.MechantId == other.MechantId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// XOR of the same six properties' hashes with null counted as 0, so devices that are equal
        /// hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            int hashH = this.Header == null ? 0 : this.Header.GetHashCode();
            int hashM = this.MerchantName == null ? 0 : this.MerchantName.GetHashCode();
            int hashI = this.IpAdress == null ? 0 : this.IpAdress.GetHashCode();
            int hashP = this.Port == null ? 0 : this.Port.GetHashCode();
            int hashT = this.TerminalId == null ? 0 : this.TerminalId.GetHashCode();
            int hashM2 = this.MechantId == null ? 0 : this.MechantId.GetHashCode();

            return hashH ^ hashM ^ hashI ^ hashP ^ hashT ^ hashM2;
        }
    }
}
