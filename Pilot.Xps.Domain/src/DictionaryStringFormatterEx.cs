/*
 * Fills "{key}" and "{key:format}" placeholders in a string from a dictionary, matching keys
 * without regard to case and leaving placeholders with unknown keys as they are. The two-argument
 * overloads return the text unchanged for a null dictionary, otherwise they pass the current
 * culture to a worker overload. The object worker applies the format part to date and number
 * values. The string worker ignores any format part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Pilot.Xps.Domain
{
    internal static class DictionaryStringFormatterEx
    {
        public static string Format(this string format, IDictionary<string, string> attributes)
        {
            if (attributes == null)
                return format;

            return Format(format, attributes, CultureInfo.CurrentCulture);
        }

        public static string Format(this string format, IDictionary<string, object> attributes)
        {
            if (attributes == null)
                return format;

            return Format(format, attributes, CultureInfo.CurrentCulture);
        }

        public static string Format(this string format, IDictionary<string, object> attributes, IFormatProvider defaultFormatProvider)
        {
            // Returns early when no placeholder exists, so the dictionary is never copied.
            if (!Regex.IsMatch(format, @"\{(.+?)\}"))
                return format;

            StringBuilder builder = new StringBuilder(format);

            // The lazy pattern takes the shortest text between braces, so "{a}{b}" yields "a" and
            // "b". "{}" is not matched, because at least one character is needed.
            foreach (string match in from Match regexMatch in Regex.Matches(format, @"\{(.+?)\}") select regexMatch.Groups[1].Value)
            {
                // Splitting into at most two parts keeps colons inside the format: "{Date:HH:mm}"
                // gives key "Date" and format "HH:mm".
                string[] keyValue = match.Split(new char[] { ':' }, 2);

                // A case-insensitive copy is built on every pass. If the input has keys that
                // differ only in case, such as "Name" and "name", the Dictionary constructor
                // throws ArgumentException.
                attributes = new Dictionary<string, object>(attributes, StringComparer.OrdinalIgnoreCase);

                // A missing key maps to the placeholder itself, so the Replace calls below leave
                // the text as it was.
                object replacement = attributes.ContainsKey(keyValue[0]) ? attributes[keyValue[0]] : "{" + match + "}";

                // StringBuilder.Replace changes every occurrence, so a repeated placeholder is
                // filled on its first match, and later matches find nothing to replace.
                string keyStr = "{" + match + "}";
                // With a format part, only DateTime, long, double, decimal and string values are
                // written. Any other type, such as int, leaves the placeholder in place.
                // Formatting uses the current thread culture.
                if (keyValue.Length > 1)
                {
                    if (replacement is DateTime)
                    {
                        builder.Replace(keyStr, ((DateTime)replacement).ToString(keyValue[1]));
                    }
                    if (replacement is long)
                    {
                        builder.Replace(keyStr, ((long)replacement).ToString(keyValue[1]));
                    }
                    if (replacement is double)
                    {
                        builder.Replace(keyStr, ((double)replacement).ToString(keyValue[1]));
                    }
                    if (replacement is decimal)
                    {
                        builder.Replace(keyStr, ((decimal)replacement).ToString(keyValue[1]));
                    }
                    // A string value is inserted as is, and its format part is dropped.
                    if (replacement is string)
                    {
                        builder.Replace(keyStr, replacement.ToString());
                    }
                }
                else
                {
                    // A null value gives empty text.
                    builder.Replace(keyStr, replacement?.ToString());
                }
            }

            return builder.ToString();
        }

        public static string Format(this string format, IDictionary<string, string> attributes, IFormatProvider defaultFormatProvider)
        {
            StringBuilder builder = new StringBuilder(format);

            foreach (string match in from Match regexMatch in Regex.Matches(format, @"\{(.+?)\}")
                                     select regexMatch.Groups[1].Value)
            {
                // There is no split limit here, but only the first part is used: "{Date:HH:mm}"
                // looks up "Date" and discards the format.
                string[] keyValue = match.Split(new char[] { ':' });

                // Unlike the object version this runs even without placeholders; a null value gives
                // empty text.
                attributes = new Dictionary<string, string>(attributes, StringComparer.OrdinalIgnoreCase);

                // Unknown keys again map to the placeholder text, so Replace does nothing for
                // them.
                string replacement = attributes.ContainsKey(keyValue[0]) ? attributes[keyValue[0]] : "{" + match + "}";

                string keyStr = "{" + match + "}";
                builder.Replace(keyStr, replacement);
            }

            return builder.ToString();
        }
    }
}
