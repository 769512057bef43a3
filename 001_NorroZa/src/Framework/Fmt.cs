using System;
using System.Globalization;

namespace NorroZa.Framework
{
    /// <summary>界面文字格式：数字、相对时间、日期与金额。</summary>
    public static class Fmt
    {
        /// <summary>
        /// Thousands separators with the invariant culture, for example 12345 gives "12,345".
        /// Callers add their own sign and unit.
        /// </summary>
        public static string Num(int n)
        {
            return n.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A relative time such as "刚刚", "5 分钟前", "3 小时前" or "2 天前"; after 30 days the plain
        /// date. Times in the future read "刚刚".
        /// </summary>
        public static string Ago(System.DateTime t)
        {
            TimeSpan d = System.DateTime.Now - Local(t);
            if (d.TotalMinutes < 1) return "刚刚";
            if (d.TotalHours < 1) return (int)d.TotalMinutes + " 分钟前";
            if (d.TotalDays < 1) return (int)d.TotalHours + " 小时前";
            if (d.TotalDays < 30) return (int)d.TotalDays + " 天前";
            return Date(t);
        }

        /// <summary>For example "2026-03-08".</summary>
        public static string Date(System.DateTime t)
        {
            return Local(t).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>For example "2026-03-08 14:05".</summary>
        public static string DateTime(System.DateTime t)
        {
            return Local(t).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // JavaScriptSerializer reads every stored time back as UTC; the UI shows local time.
        private static System.DateTime Local(System.DateTime t)
        {
            return t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t;
        }

        /// <summary>Yuan with up to two decimals, as the order tables show it: 9.9 gives "¥9.9".</summary>
        public static string Money(decimal amount)
        {
            return "¥" + amount.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
