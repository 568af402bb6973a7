using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PcPosDll
{
    public static class Utility
    {
        public static IEnumerable<T> SkipWhile<T>(IEnumerable<T> source, Func<T, bool> predicate)
        {
            return Enumerable.SkipWhile(source, predicate);
        }

        public static IEnumerable<T> Distinct<T>(IEnumerable<T> source)
        {
            return Enumerable.Distinct(source).ToList();
        }

        // Taken under the lock that PcPosDiscovery.SearchPos adds to the list in.
        public static List<T> Copy<T>(List<T> source)
        {
            lock (source)
            {
                return new List<T>(source);
            }
        }

        public static IEnumerable<T> Empty<T>()
        {
            return Enumerable.Empty<T>();
        }

        public static void LogPcPos(string message, StreamWriter writer)
        {
            writer.WriteLine(GetPersianPcDate() + " " + GetPersianPcTime() + " " + message);
        }

        public static string GetPersianPcDate()
        {
            PersianCalendar calendar = new PersianCalendar();
            DateTime now = DateTime.Now;
            return string.Format("{0:D4}/{1:D2}/{2:D2}", calendar.GetYear(now), calendar.GetMonth(now), calendar.GetDayOfMonth(now));
        }

        public static string GetPersianPcTime()
        {
            return DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
