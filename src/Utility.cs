/*
 * Helpers for the discovery code: a list snapshot taken under the list's own lock, and log lines
 * prefixed with the Persian-calendar date and the 24-hour local time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PcPosDll
{
    public static class Utility
    {
        // Taken under the lock that PcPosDiscovery.SearchPos adds to the list in.
        public static List<T> Copy<T>(List<T> source)
        {
            lock (source)
            {
                return new List<T>(source);
            }
        }

        public static void LogPcPos(string message, StreamWriter writer)
        {
            writer.WriteLine(GetPersianPcDate() + " " + GetPersianPcTime() + " " + message);
        }

        public static string GetPersianPcDate()
        {
            PersianCalendar calendar = new PersianCalendar();
            DateTime now = DateTime.Now;
            // Zero-padded year/month/day: year 1403, month 1, day 5 gives "1403/01/05".
            return string.Format("{0:D4}/{1:D2}/{2:D2}", calendar.GetYear(now), calendar.GetMonth(now), calendar.GetDayOfMonth(now));
        }

        public static string GetPersianPcTime()
        {
            return DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
