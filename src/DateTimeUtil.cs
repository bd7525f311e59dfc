/*
 * Formats dates and converts between DateTime and millisecond counts from the 1970 epoch taken as
 * local time. It also builds a short GMT offset label.
 */
using System;

namespace UsbConfig
{
    public class DateTimeUtil
    {
        public static string ToString(DateTime dt)
        {
            return dt.ToString("yyyy/MM/dd HH:mm:ss:ffff");
        }

        //获取时间戳
        public static long GetTimestamp(DateTime dt)
        {
            // The epoch is shifted by the current local offset, so the result counts milliseconds
            // from the epoch read as local time. GetDateTime reverses this using the same shifted
            // epoch.
            return (long)(dt - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalMilliseconds;
        }

        //获取UTC时间戳
        public static long GetUTCTimestamp(DateTime utc)
        {
            return DateTimeUtil.GetTimestamp(TimeZone.CurrentTimeZone.ToLocalTime(utc));
        }

        //时间戳转为日期
        public static DateTime GetDateTime(long timestamp)
        {
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return dateTimeStart.AddMilliseconds(timestamp);
        }

        public static string GetTimeZone()
        {
            // Only whole hours of the offset are used. A negative offset already prints its own
            // minus sign, and a zero offset gives "GMT0".
            int zone = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
            string min = "";

            if (zone > 0)
            {
                min = "+";
            }

            return "GMT" + min + zone;
        }

    }
}
