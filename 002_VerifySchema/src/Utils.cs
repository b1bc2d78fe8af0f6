using System;

namespace VerifySchema
{
    /// <summary>
    /// Null-safe conversions of values read from schema tables and commands: null and DBNull give
    /// the type's empty value.
    /// </summary>
    public static class Utils
    {
        public static string ToString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        public static bool ToBoolean(object value)
        {
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        public static long ToLong(object value)
        {
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value);
        }
    }
}
