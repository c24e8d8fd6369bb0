// Stand-in for COSystemLib.Base.PublicFuction (sic) and PublicFunction of the maker's framework
// library (not available): null-safe conversions of database values and text for a page.
using System;

namespace COSystemLib.Base
{
    public class PublicFuction
    {
        public static int CNullToInt(object value)
        {
            int result;
            return int.TryParse(CNullToStr(value), out result) ? result : 0;
        }

        public static long CNullToInt64(object value)
        {
            long result;
            return long.TryParse(CNullToStr(value), out result) ? result : 0;
        }

        public static string CNullToStr(object value)
        {
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }

        public static DateTime CNullToDate(object value)
        {
            if (value is DateTime) return (DateTime)value;
            DateTime result;
            return DateTime.TryParse(CNullToStr(value), out result) ? result : DateTime.MinValue;
        }

        public static string CStrToSqlStr(string value)
        {
            return value.Replace("'", "''");
        }
    }

    public class PublicFunction
    {
        /// <summary>Text to HTML: &amp;, &lt;, &gt; encoded, line breaks to &lt;br/&gt;; quotes stay.</summary>
        public static string ToHtml(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>");
        }
    }
}
