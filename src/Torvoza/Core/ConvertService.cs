/*
 * Turns values read from a database into string, bool, int, Guid or DateTime, mapping null and
 * DBNull to the default of each type and unparseable text to the same default.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// Conversions of database values: null and DBNull give "", false, 0, Guid.Empty and DateTime.MinValue.
    /// </summary>
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            return IsNull(value) ? string.Empty : value.ToString();
        }

        public static bool ConvertToBool(object value)
        {
            if (IsNull(value)) return false;
            if (value is bool) return (bool)value;
            string text = value.ToString().Trim();
            double number;
            // Numbers come first: "1" and " 2 " give true, while "0" and "0.0" give false;
            // NumberStyles.Any also reads "1,000".
            if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number)) return number != 0;
            bool result;
            // Otherwise only text that bool.TryParse reads as true counts, so "yes" gives false.
            return bool.TryParse(text, out result) && result;
        }

        public static int ConvertToInt(object value)
        {
            if (IsNull(value)) return 0;
            int result;
            // Numeric values convert with rounding to even, so 2.5 gives 2. The call throws on
            // overflow or on types such as DateTime that have no int form.
            if (value is IConvertible && !(value is string)) return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            // Text must be a whole number: "12" gives 12, while "1.5" and "abc" give 0.
            return int.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static Guid ConvertToGuid(object value)
        {
            if (IsNull(value)) return Guid.Empty;
            if (value is Guid) return (Guid)value;
            Guid result;
            return Guid.TryParse(value.ToString(), out result) ? result : Guid.Empty;
        }

        public static DateTime ConvertToDateTime(object value)
        {
            if (IsNull(value)) return DateTime.MinValue;
            if (value is DateTime) return (DateTime)value;
            DateTime result;
            return DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }

        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }
}
