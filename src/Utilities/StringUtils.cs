/*
 * These helpers pin the culture so that text written by the stores parses back the same way. Dates
 * use en-US in both directions, and numbers use the invariant culture.
 */
using System;
using System.Globalization;

namespace Utilities
{
    /// <summary>
    /// The text forms that the license stores write and read. Dates are in the en-US form that
    /// DateTime.ToString(CultureInfo.CreateSpecificCulture("en-US")) writes.
    /// </summary>
    public static class StringUtils
    {
        private static readonly CultureInfo English = CultureInfo.CreateSpecificCulture("en-US");

        public static string ToEnglishDateTimeString(DateTime dateTime)
        {
            // With no format given, the general pattern is used, which here is month/day/year
            // followed by the time with AM or PM.
            return dateTime.ToString(English);
        }

        public static DateTime ToDateTimeEnglish(string text)
        {
            // Text that cannot be read throws FormatException; AllowWhiteSpaces tolerates spaces
            // around a field cut from a comma-separated line.
            return DateTime.Parse(text, English, DateTimeStyles.AllowWhiteSpaces);
        }

        public static string[] Split(string text, string separator, StringSplitOptions options)
        {
            return text.Split(separator, options);
        }

        public static ushort ToUShort(string text)
        {
            // A value such as "five" throws FormatException, and a value above 65535 throws
            // OverflowException.
            return ushort.Parse(text, CultureInfo.InvariantCulture);
        }

        public static bool EqualsIgnoreCase(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
