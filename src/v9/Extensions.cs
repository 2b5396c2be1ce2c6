using System;
using System.Xml.Linq;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// The static class Extensions defines extension methods on the XML
    /// elements returned by QuickBooks. These extension methods make it
    /// much easier to access data in these elements.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Get the value of a field in an element, if it exists.
        /// </summary>
        /// <param name="entityElement">the element to query</param>
        /// <param name="field">the name of the field</param>
        /// <returns>the text value of the field, or null</returns>
        public static String GetQBString(this XElement entityElement, String field)
        {
            // Returns null both for a missing field and for a self-closing element such as
            // <Comments/>. An element written as an open and close tag pair with no text is not
            // IsEmpty, so it yields an empty string.
            var el = entityElement.Element(field);
            if (el == null || el.IsEmpty) return null;
            return el.Value;
        }

        /// <summary>
        /// Get the value of a field in an element, if it exists. The value will be parsed as a
        /// DateTime. If it can't be parsed, the return value will be null.
        /// </summary>
        /// <param name="entityElement">the element to query</param>
        /// <param name="field">the name of the field</param>
        /// <returns>the date value of the field, or null</returns>
        public static DateTime? GetQBTime(this XElement entityElement, String field)
        {
            // Parsing follows the current culture, so the same text can parse differently on
            // machines with other regional settings. Unparseable text gives null, the same as a
            // missing field.
            var value = GetQBString(entityElement, field);
            if (value == null) return null;
            DateTime time;
            if (!DateTime.TryParse(value, out time))
            {
                return null;
            }
            return time;
        }

        /// <summary>
        /// Get the value of a field in an element, if it exists. The value will be parsed
        /// as an boolean. If it can't be parsed, the return value will be null.
        /// </summary>
        /// <param name="entityElement">the element to query</param>
        /// <param name="field">the name of the field</param>
        /// <returns>the boolean value of the field, or null</returns>
        public static bool? GetQBBool(this XElement entityElement, String field)
        {
            var value = GetQBString(entityElement, field);
            if (value == null) return null;
            bool result;
            // Boolean.TryParse accepts only "true" or "false" in any letter case, so a value such
            // as "1" or "Y" yields null.
            if (!Boolean.TryParse(value, out result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Get the value of a field in an element, if it exists. The value will be parsed
        /// as a decimal. If it can't be parsed, the return value will be null.
        /// </summary>
        /// <param name="entityElement">the element to query</param>
        /// <param name="field">the name of the field</param>
        /// <returns>the decimal value of the field, or null</returns>
        public static Decimal? GetQBDecimal(this XElement entityElement, String field)
        {
            var value = GetQBString(entityElement, field);
            if (value == null) return null;
            Decimal result;
            // Decimal.TryParse uses the current culture's decimal and group separators, so the
            // field text must match the machine's regional format.
            if (!Decimal.TryParse(value, out result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Get the value of a field in an element, if it exists. The value will be parsed
        /// as a Int64. If it can't be parsed, the return value will be zero.
        /// </summary>
        /// <param name="entityElement">the element to query</param>
        /// <param name="field">the name of the field</param>
        /// <returns>the long value of the field, or 0</returns>
        public static Int64 GetQBInt64(this XElement entityElement, String field)
        {
            // Unlike the nullable readers, a missing field, unparseable text and a real 0 all
            // return 0, so callers cannot tell them apart. Text outside the Int64 range also falls
            // back to 0.
            var value = GetQBString(entityElement, field);
            if (value == null) return 0;
            Int64 result;
            if (!Int64.TryParse(value, out result))
            {
                return 0;
            }
            return result;
        }

        /// <summary>
        /// Get the value of a field in an element, if it exists. The value will be parsed
        /// as a Int32. If it can't be parsed, the return value will be zero.
        /// </summary>
        /// <param name="entityElement">the element to query</param>
        /// <param name="field">the name of the field</param>
        /// <returns>the int value of the field, or 0</returns>
        public static Int32 GetQBInt32(this XElement entityElement, String field)
        {
            // The same rule applies here: missing, unparseable and out-of-range values all become
            // 0.
            var value = GetQBString(entityElement, field);
            if (value == null) return 0;
            Int32 result;
            if (!Int32.TryParse(value, out result))
            {
                return 0;
            }
            return result;
        }
    }
}
