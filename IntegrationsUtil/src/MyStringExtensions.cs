using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IntegrationsUtil
{
    public static class MyStringExtensions
    {
        /// <summary>
        /// Separator used when several values must be written as one.
        /// </summary>
        private const string MultiPartSeparator = ", ";

        /// <summary>
        /// True for "yes", "true" and "1", ignoring case and surrounding blanks; false otherwise,
        /// also for null.
        /// </summary>
        public static bool IsYesTrueOrOne(this string value)
        {
            if (value == null)
            {
                return false;
            }
            string trimmed = value.Trim();
            return trimmed == "1"
                || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the whole string is one token, e.g. "%(ContactRecord.ClientFirstName)".
        /// </summary>
        public static bool IsToken(this string value)
        {
            return TokenHelper.isPureToken(value);
        }

        /// <summary>
        /// The name inside a token, e.g. "ContactRecord.ClientFirstName" for
        /// "%(ContactRecord.ClientFirstName)"; a string that is no token is returned as it is.
        /// </summary>
        public static string ExtractToken(this string value)
        {
            return value.IsToken() ? value.Substring(2, value.Length - 3) : value;
        }

        /// <summary>
        /// Cuts value to maxLength characters, logging a warning when it does.
        /// </summary>
        public static string TruncateIfTooLong(ILogger logger, string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }
            logger.LogMessageToFile(string.Format("\"{0}\" is longer than {1} characters and has been truncated.", value, maxLength), MessageLevel.Warning);
            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Joins the parts of a list into one string, skipping empty parts, e.g. ["A", "", "B"]
        /// gives "A, B"; any other value gives its own text.
        /// </summary>
        public static string ConcatMultiPartsToString(this object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is string || !(value is IEnumerable parts))
            {
                return value.ToString();
            }
            var texts = new List<string>();
            foreach (var part in parts)
            {
                if (part != null && part.ToString().Length != 0)
                {
                    texts.Add(part.ToString());
                }
            }
            return string.Join(MultiPartSeparator, texts);
        }
    }
}
