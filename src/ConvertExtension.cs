/*
 * Converts to double with the invariant culture, so a dot is the decimal point whatever the
 * machine's locale. The double overload returns its value unchanged.
 */
using System;

namespace UsbConfig
{
    public static class ConvertExtension
    {
        public static double ToDouble(this string value)
        {
            return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static double ToDouble(this double value)
        {
            return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
