using System;
using System.Globalization;

namespace VerifySchema
{
    public class Information
    {
        /// <summary>
        /// Check whether an object is a date (replacement for VisualBasic's Information.IsDate)
        /// </summary>
        /// <param name="o">Object to check</param>
        public static bool IsDate(object o)
        {
            // Without a culture, parsing uses day-month order, so "03/04/2020" is read as 3 April.
            return IsDate(o, new CultureInfo("en-GB"));
        }

        /// <summary>
        /// Check whether an object is a date in a given culture (replacement for VisualBasic's Information.IsDate)
        /// </summary>
        /// <param name="o">Object to check</param>
        /// <param name="culture">Culture format to use for parsing</param>
        public static bool IsDate(object o, CultureInfo culture)
        {
            if (o != null)
            {
                if (o is DateTime) return true;
                // Any parse failure is swallowed and reported as false; a DateTime passes without
                // parsing, other types always fail.
                if (o is string) { try { DateTime.Parse(o as string, culture); return true; } catch { } }
            }
            return false;
        }

        public static bool IsNumeric(object o)
        {
            // DBNull and DateTime are rejected up front so their text forms are never parsed.
            if (o == null || o == System.DBNull.Value || o is DateTime) return false;

            // Only these boxed types short-cut to true; byte, uint and others fall through to
            // parsing their text.
            if (o is short || o is int || o is long || o is decimal || o is float || o is double) return true;
            
            try
            {
                // Parsing uses the current thread culture, so "1,5" can pass or fail depending on
                // the machine.
                if (o is string)
                    double.Parse(o as string);
                else
                    double.Parse(o.ToString());
                return true;
            }
            catch { }

            return false;
        }
    }

    /// This class simulated the ASCII Control Chars (CrLf, Cr, Lf, Tab)
    /// which don't existed in C#.
    /// 
    public class ControlChars
    {
        public static string CrLf
        {
            // A string because the pair is two characters; the others are single chars.
            get { return "\r\n";  }
        }

        public static char Cr
        {
            get { return '\r'; }
        }

        public static char Lf
        {
            get { return '\n'; }
        }

        public static char Tab
        {
            get { return '\t'; }
        }
    }
   
}
