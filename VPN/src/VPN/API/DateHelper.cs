using System;
using System.Globalization;

namespace VPN.API
{
    public class DateHelper
    {
        /// <summary>
        /// Seconds since 1970 (UTC) as text, to local time. Text that is no number gives null.
        /// </summary>
        public static DateTime? UnixTimeStampToDateTimeFromString(string timestamp)
        {
            if (!double.TryParse(timestamp, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                return null;
            }
            return DateTime.UnixEpoch.AddSeconds(seconds).ToLocalTime();
        }
    }
}
