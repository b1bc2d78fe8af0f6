using System;
using System.Globalization;

namespace Prompt.Library
{
    /// <summary>
    /// Conversions of the cells that readers take from invoice files. Blank, null and DBNull cells,
    /// and text that does not parse, give an empty string, 0 or DateTime.MinValue. Dates are read
    /// day first (dd/MM/yyyy), and numbers may carry thousands separators ("1,250.50"). A date
    /// that is a plain number is a spreadsheet's serial day number, as workbooks store dates, and
    /// one in this machine's general date/time form is a date cell that a text column has written.
    /// </summary>
    public static class Utils
    {
        private static readonly CultureInfo DayFirst = new CultureInfo("en-GB");

        public static string ToString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, DayFirst);
        }

        public static double ToDouble(object value)
        {
            if (value is IConvertible && !(value is string) && !(value is DateTime) && value != DBNull.Value)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);

            double result;
            return double.TryParse(ToString(value).Replace(",", string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static int ToInteger(object value)
        {
            return Convert.ToInt32(Math.Truncate(ToDouble(value)));
        }

        public static DateTime ToDateTime(object value)
        {
            if (value is DateTime)
                return (DateTime)value;

            DateTime result;
            double serial;
            string text = ToString(value).Trim();
            if (DateTime.TryParseExact(text, "G", CultureInfo.CurrentCulture, DateTimeStyles.None, out result))
                return result;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out serial))
                return serial >= 1 && serial < 2958466 ? DateTime.FromOADate(serial) : DateTime.MinValue;
            return DateTime.TryParse(text, DayFirst, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }
    }
}
