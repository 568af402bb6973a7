// Finds a POS terminal on the LAN and runs one sale on it:
// mono Sale.exe <discovery port> <amount> <invoice number>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PcPosDll;

namespace Sale
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Discovery port comes from the first argument, and int.Parse throws if it is missing
            // or not a number; 3000 is passed as the search limit.
            Job<IEnumerable<PosDevice>> search = new PcPosDiscovery().SearchPcPos(int.Parse(args[0]), 3000);
            // Blocks until the search job ends so that Result can be read.
            search.Wait();
            // Only the first terminal found is used.
            PosDevice device = search.Result.FirstOrDefault();
            if (device == null)
            {
                Console.WriteLine("No POS terminal found on discovery port " + args[0]);
                return;
            }
            Console.WriteLine("Found " + device.MerchantName + " at " + device.IpAdress + ":" + device.Port);

            PcPosBusiness business = new PcPosBusiness();
            business.PcPosIp = device.IpAdress;
            business.PcPosPort = int.Parse(device.Port);
            business.PcPosRetryTimeOut = new[] { 5000, 5000, 5000 };
            // Amount and invoice number go on as the raw argument strings.
            business.Pc2PosAmount = args[1];
            business.Pc2PosInvoiceNumber = args[2];
            PosResult result = business.SyncPcPosTransaction();

            Console.WriteLine("CardNo: " + result.CardNo);
            foreach (FieldInfo field in typeof(PosResult).GetFields())
            {
                // Prints each public field of PosResult through reflection, dropping trailing NUL
                // padding; the cast requires every field to be a string.
                Console.WriteLine(field.Name + ": " + ((string)field.GetValue(result)).TrimEnd('\0'));
            }
        }
    }
}
