using System;
using System.Text;

namespace BedUtils
{
    // Text and time fields of the Philips Viridia records: labels and alarm texts are
    // UTF-16LE, names and IDs are 8-bit (Latin-1) text; both are padded with NULs.
    public class PhilipsConverter
    {
        public string GetUnicodeString(byte[] buf)
        {
            return Terminate(Encoding.Unicode.GetString(buf, 0, buf.Length & ~1));
        }

        public string DecodeString(byte[] buf)
        {
            return Terminate(Encoding.Latin1.GetString(buf)).Trim();
        }

        // Seconds since 1970-01-01 UTC, as local time like the rest of the output.
        public DateTime UnixDateTime(int unixTime)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTime).ToLocalTime();
        }

        private static string Terminate(string s)
        {
            int end = s.IndexOf('\0');
            return end < 0 ? s : s.Substring(0, end);
        }
    }
}
