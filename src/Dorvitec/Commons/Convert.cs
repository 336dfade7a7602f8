using Torvoza.Core;

namespace Dorvitec.Commons
{
    /// <summary>
    /// The conversions of Torvoza.Core.ConvertService under the name Dorvitec's classes use.
    /// </summary>
    public static class Convert
    {
        public static string ConvertToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }

        public static bool ConvertToBool(object value)
        {
            return ConvertService.ConvertToBool(value);
        }

        public static int ConvertToInt(object value)
        {
            return ConvertService.ConvertToInt(value);
        }
    }
}
