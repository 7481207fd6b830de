using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace IntegrationsUtil
{
    /// <summary>
    /// Finds the tokens written %(Part.Name) in configured texts and reads the values they name
    /// from the post's objects by reflection.
    /// </summary>
    public static class TokenHelper
    {
        private static readonly Regex s_tokenRegex = new Regex(@"%\([^()]+\)");
        private static readonly Regex s_pureTokenRegex = new Regex(@"^%\([^()]+\)$");

        /// <summary>
        /// True when the text is one token and nothing else.
        /// </summary>
        public static bool isPureToken(string text)
        {
            return text != null && s_pureTokenRegex.IsMatch(text);
        }

        /// <summary>
        /// Replaces each token in the text by what the evaluator gives for it; other text is kept.
        /// </summary>
        public static string ReplaceTokens(string text, MatchEvaluator evaluator)
        {
            return text == null ? null : s_tokenRegex.Replace(text, evaluator);
        }

        /// <summary>
        /// The value of the public property or field of that name (any case) of obj; "" when obj
        /// is null, the value is null, or the type has no such member (logged).
        /// </summary>
        public static object GetObjectProperty(ILogger logger, string name, Type type, object obj)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            PropertyInfo property = type.GetProperty(name, flags);
            FieldInfo field = property == null ? type.GetField(name, flags) : null;
            if (property == null && field == null)
            {
                logger.LogMessageToFile(string.Format("Token error: {0} has no member \"{1}\".", type.Name, name), MessageLevel.Warning);
                return "";
            }
            if (obj == null)
            {
                return "";
            }
            return (property != null ? property.GetValue(obj) : field.GetValue(obj)) ?? "";
        }

        /// <summary>
        /// The named value of the element at index (0 for the first), or of all elements joined
        /// into one string when index is "All"; null for an index that is no number or out of range
        /// (logged).
        /// </summary>
        public static object GetArrayPropertyAsSingleValue(ILogger logger, string index, string name, IEnumerable array)
        {
            if (index.Equals("All", StringComparison.InvariantCultureIgnoreCase))
            {
                return GetArrayPropertyAsMultiValue(logger, name, array).ConcatMultiPartsToString();
            }
            var items = array.Cast<object>().ToList();
            if (!int.TryParse(index, out int i) || i < 0 || i >= items.Count)
            {
                logger.LogMessageToFile(string.Format("Token error: index \"{0}\" is not valid for {1} elements.", index, items.Count), MessageLevel.Warning);
                return null;
            }
            return GetObjectProperty(logger, name, items[i].GetType(), items[i]);
        }

        /// <summary>
        /// The named value of every element, in order, as texts.
        /// </summary>
        public static List<string> GetArrayPropertyAsMultiValue(ILogger logger, string name, IEnumerable array)
        {
            return array.Cast<object>().Select(item => GetObjectProperty(logger, name, item.GetType(), item).ToString()).ToList();
        }
    }
}
