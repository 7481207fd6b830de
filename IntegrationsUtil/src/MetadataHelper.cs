/*
 * Writes a set of named field values to a repository entry, first fitting each value to its
 * field's declared type and size. SetMetadata looks up each field and flattens lists for
 * single-value fields. It then truncates text and converts numbers, dates and times through
 * NormalizeValues, and hands the collection to SetFieldValues. When a save reports per-field
 * errors, SetFieldValues removes the failed fields and saves again, so one bad field does not stop
 * the rest. Problems that are skipped are logged as warnings to both file and email.
 */
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IntegrationsUtil
{
    public class MetadataHelper
    {
        /// <summary>
        /// Returns true on success. Any failure other than a missing field is rethrown, wrapped in
        /// an exception naming the entry id. The keys of updates are field names.
        /// </summary>
        public static bool SetMetadata(EntryInfo entryInfo,
                    Dictionary<string, object> updates, Session session, ILogger logger)
        {
            try
            {
                // Updates are applied on top of the entry's current field values, and this whole
                // collection is what gets saved.
                FieldValueCollection fvc = entryInfo.GetFieldValues();
                foreach (var update in updates)
                {
                    var val = update.Value;
                    try
                    {
                        var fi = Field.GetInfo(update.Key, session);
                        // A string does not pass this check: string is IEnumerable<char>, and
                        // covariance does not apply to value-type elements, so it is not
                        // IEnumerable<object>. The same holds for a List<int>, while List<string>
                        // or object[] do pass.
                        if ((val as System.Collections.Generic.IEnumerable<object>) != null && !fi.IsMultiValue)
                        {
                            val = val.ConcatMultiPartsToString();
                        }
                        NormalizeValues(fi, ref val, logger);

                        fvc[update.Key] = val;
                    }
                    catch (ObnevioRepositoryException lre)
                    {
                        //Ignore field not exist errors; otherwise re-throw
                        if (lre.ErrorCode != 9016)
                        {
                            throw;
                        }
                        logger.LogMessageToFile(string.Format("Field \"{0}\" does not exist.", update.Key), MessageLevel.Warning);
                        logger.LogMessageToEmail(string.Format("Field \"{0}\" does not exist.", update.Key), MessageLevel.Warning);
                    }
                }
                SetFieldValues(entryInfo, fvc, logger);
            }
            catch (Exception ex)
            {
                string errorStr = string.Format("Attempt to set fields on entry id={0} failed",
                    (entryInfo == null)
                    ? "undefined"
                    : entryInfo.Id.ToString());
                // This wrapper also catches exceptions from SetFieldValues, including the
                // IntegrationsUtilException raised for a required-field error.
                throw new Exception(errorStr, ex);
            }
            return true;
        }

        internal delegate bool TryParse<T>(string str, out T value);

        /// <summary>
        /// Loops until a save succeeds or no fields remain; with an empty collection nothing is
        /// saved. After a MultiStatusException it refreshes the entry, drops the fields the error
        /// names and retries with the rest. If the filter removed nothing, the exception is
        /// rethrown, so the same failing save is not repeated forever. For example, five fields
        /// with two rejected as bad values go round again with three.
        /// </summary>
        internal static void SetFieldValues(Obnevio.RepositoryAccess.EntryInfo entryInfo, FieldValueCollection fvc, ILogger logger)
        {
            while (fvc.Count > 0)
            {
                entryInfo.SetFieldValues(fvc);

                try
                {
                    entryInfo.Save();
                    break;
                }
                catch (MultiStatusException msex)
                {
                    entryInfo.Refresh(false);
                    int initial_fvc_count = fvc.Count;
                    FilterErrorsByMultiStatusException(fvc, msex, logger);
                    if (fvc.Count == initial_fvc_count) throw;
                }
            }
        }

        //Determine if the field value is of type of its field info.
        //If not, parse it.
        //If the value cannot be parsed, its set to an empty string.
        internal static void NormalizeValues(FieldInfo fi, ref object val, ILogger logger)
        {
            // Truncation runs before type conversion. Truncation affects only Text and Memo fields
            // and conversion only numeric, date and time fields, so the two never change the same
            // value.
            Truncate_TextField(ref val, fi, logger);
            Normalize_FieldData(ref val, fi, logger);
        }

        internal static void Normalize_FieldData(ref object val, FieldInfo fi, ILogger logger)
        {
            // Integer maps to uint, Short to ushort, Decimal to double, Date and DateTime to
            // DateTime, and Time to TimeOfDay; any other field type leaves the value as given.
            switch (fi.FieldType)
            {
                case FieldType.Integer:
                    val = CheckFieldType<uint>(val, fi, FieldType.Integer, uint.TryParse, logger);
                    break;
                case FieldType.Decimal:
                    val = CheckFieldType<double>(val, fi, FieldType.Decimal, double.TryParse, logger);
                    break;
                case FieldType.Short:
                    val = CheckFieldType<ushort>(val, fi, FieldType.Short, ushort.TryParse, logger);
                    break;
                case FieldType.DateTime:
                    val = CheckFieldType<DateTime>(val, fi, FieldType.DateTime, DateTime.TryParse, logger);
                    break;
                case FieldType.Date:
                    val = CheckFieldType<DateTime>(val, fi, FieldType.Date, DateTime.TryParse, logger);
                    break;
                case FieldType.Time:
                    val = CheckTimeType(val, fi, logger);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles each per-field error in the exception. Most codes log a warning that shows only
        /// the value's length, never its text, and remove the field so the next save skips it.
        /// </summary>
        internal static void FilterErrorsByMultiStatusException(FieldValueCollection fvc, MultiStatusException ex, ILogger logger)
        {
            for (int i = 0; i < ex.ExtraErrorCount; i++)
            {
                InnerExtraException ee = ex.GetExtraError(i);
                var curr_val = fvc[ee.PropName].ToString();
                string curr_val_str = $"[string of length {curr_val.Length}]";
                //Do something different as documented for different errors
                switch (ee.ErrorCode)
                {
                    // This code leaves the field in place; if every error is of this kind,
                    // SetFieldValues rethrows because nothing was removed.
                    case 9054:
                        break;
                    case 9016:
                        logger.LogMessageToFile(string.Format("Field \"{0}\" does not exist.", ee.PropName), MessageLevel.Warning);
                        logger.LogMessageToEmail(string.Format("Field \"{0}\" does not exist.", ee.PropName), MessageLevel.Warning);
                        fvc.Remove(ee.PropName);
                        break;
                    case 9072:
                    case 9903:
                        logger.LogMessageToFile(string.Format("Field constraint violation: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        logger.LogMessageToEmail(string.Format("Field constraint violation: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        fvc.Remove(ee.PropName);
                        break;
                    case 9017:
                        logger.LogMessageToFile(string.Format("Bad field value: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        logger.LogMessageToEmail(string.Format("Bad field value: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        fvc.Remove(ee.PropName);
                        break;
                    case 9020:
                        logger.LogMessageToFile(string.Format("Field value out of range: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        logger.LogMessageToEmail(string.Format("Field value out of range: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        fvc.Remove(ee.PropName);
                        break;
                    case 9013:
                        logger.LogMessageToFile(string.Format("Access denied when setting metadata: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        logger.LogMessageToEmail(string.Format("Access denied when setting metadata: field \"{0}\", value \"{1}\"", ee.PropName, curr_val_str), MessageLevel.Warning);
                        fvc.Remove(ee.PropName);
                        break;
                    case 9066:
                        // Thrown out of the loop, so SetFieldValues stops and SetMetadata wraps
                        // the error.
                        throw new IntegrationsUtilException("A required field is missing");
                }
            }
        }

        //Truncate TextField value to text field size limit
        internal static object Truncate_TextField(ref object val, FieldInfo fi, ILogger logger)
        {
            // Cuts Text and Memo values to fi.Length characters; for example, abcdefghijkl in a
            // field of length 10 becomes abcdefghij. A list is rebuilt as a List<string> with
            // every element cut, without a warning. A single string is cut, with a warning, only
            // when it is too long. Any other value or field type is returned unchanged, and the
            // result is both stored through ref and returned.
            if (val as System.Collections.Generic.IEnumerable<object> != null && (fi.FieldType == FieldType.Text || fi.FieldType == FieldType.Memo))
            {
                var vals = new System.Collections.Generic.List<string>();
                foreach (var v in (val as System.Collections.Generic.IEnumerable<object>))
                {
                    string cur_val = v.ToString();
                    vals.Add(cur_val.Substring(0, Math.Min(cur_val.Length, fi.Length)));
                }
                val = vals;
            }
            else if (val is string && (fi.FieldType == FieldType.Text || fi.FieldType == FieldType.Memo))
            {
                var str = val as string;
                if (fi.Length < str.Length)
                {
                    val = str.Substring(0, Math.Min(str.Length, fi.Length));
                    logger.LogMessageToFile("The value of field \"" + fi.Name + "\" is too long, it has been truncated to fit within the field size limit.", MessageLevel.Warning);
                    logger.LogMessageToEmail("The value of field \"" + fi.Name + "\" is too long, it has been truncated to fit within the field size limit.", MessageLevel.Warning);
                }
            }
            return val;
        }

        //Check if the field type of manager value and the field type in repository match.
        //if not, change manager value to expected type.
        internal static object CheckFieldType<T>(object val, FieldInfo fi, FieldType fieldType, TryParse<T> parseFunc, ILogger logger)
        {
            // Converts val to T with parseFunc when it is not already a T; Normalize_FieldData
            // always passes fieldType equal to fi.FieldType, so this check passes there. A single
            // value that cannot be parsed becomes an empty string, with a warning. For example, on
            // an Integer field 42 as text becomes the uint 42, while -5 becomes an empty string.
            // Parsing uses the current culture, since the TryParse overloads passed in take no
            // format provider.
            if (fi.FieldType == fieldType)
            {
                //check if val is a collection
                if (val is System.Collections.Generic.IEnumerable<object>)
                {
                    System.Collections.Generic.IEnumerable<object> ie = val as System.Collections.Generic.IEnumerable<object>;
                    // Only the first element is checked: if it is already a T, the whole list is
                    // passed on unchanged, and an empty list is left as it is.
                    var first_elem = ie.FirstOrDefault();
                    if (first_elem != null && !(first_elem is T)) //the GetValues thinks it is a collection, so it enumerates through and adds object, need to convert to list of dates object
                    {
                        var vals = new System.Collections.Generic.List<T>();
                        foreach (var v in ie)
                        {
                            T new_val;
                            // Elements that fail to parse are left out of the resulting array
                            // rather than replaced, so the array can be shorter than the input.
                            if (parseFunc(v.ToString(), out new_val))
                            {
                                vals.Add(new_val);
                            }
                            else
                            {
                                var log = string.Format("The type of field \"{0}\" is {1}. The value \"{2}\" could not be interpreted as such.", fi.Name, fi.FieldType.ToString(), v.ToString());
                                logger.LogMessageToFile(log, MessageLevel.Warning);
                                logger.LogMessageToEmail(log, MessageLevel.Warning);
                            }
                        }

                        val = vals.ToArray();
                    }
                }
                else
                {
                    if (!(val is T))
                    {
                        //Convert any type to T
                        T new_val;
                        if (parseFunc(val.ToString(), out new_val))
                        {
                            val = new_val;
                        }
                        else
                        {
                            var log = string.Format("The type of field \"{0}\" is {1}. The value \"{2}\" could not be interpreted as such.", fi.Name, fi.FieldType.ToString(), val.ToString());
                            val = "";
                            logger.LogMessageToFile(log, MessageLevel.Warning);
                            logger.LogMessageToEmail(log, MessageLevel.Warning);
                        }
                    }
                }
            }
            return val;
        }

        //Check if manager value is System.DateTime; if so, convert it to Obnevio.RepositoryAccess.Common.TimeOfDay
        internal static object CheckTimeType(object val, FieldInfo fi, ILogger logger)
        {
            // Turns DateTime values, or text that DateTime.TryParse accepts, into a TimeOfDay from
            // hour, minute and second. The date part and fractions of a second are dropped, so
            // 14:30:05.7 becomes 14:30:05.
            if (fi.FieldType == FieldType.Time)
            {
                DateTime tempDateTime = new DateTime();
                if (val is System.Collections.Generic.IEnumerable<object>)
                {
                    System.Collections.Generic.IEnumerable<object> ie = val as System.Collections.Generic.IEnumerable<object>;
                    var first_elem = ie.FirstOrDefault();
                    // A list whose first item is already a TimeOfDay is passed on as it is.
                    if (first_elem != null && !(first_elem is TimeOfDay))
                    {
                        var vals = new System.Collections.Generic.List<TimeOfDay>();
                        foreach (var v in ie)
                        {
                            // List elements that cannot be parsed are logged and left out, as in
                            // CheckFieldType.
                            if (DateTime.TryParse(v.ToString(), out tempDateTime))
                            {
                                vals.Add(new TimeOfDay(tempDateTime.Hour, tempDateTime.Minute, tempDateTime.Second));
                            }
                            else
                            {
                                var log = string.Format("The field type is {0}, which doesn't match the value type",
                                    fi.FieldType.ToString());
                                logger.LogMessageToFile(log, MessageLevel.Warning);
                                logger.LogMessageToEmail(log, MessageLevel.Warning);
                            }
                        }

                        val = vals.ToArray();
                    }
                }
                else
                {
                    if (val is DateTime)
                    {
                        tempDateTime = (DateTime)val;
                    }
                    else if (DateTime.TryParse(val.ToString(), out tempDateTime))
                    {
                    }
                    else
                    {
                        // A single value that cannot be parsed becomes an empty string and returns
                        // before the TimeOfDay conversion below.
                        val = "";
                        var log = string.Format("The field type is {0}, which doesn't match the value type",
                            fi.FieldType.ToString());
                        logger.LogMessageToFile(log, MessageLevel.Warning);
                        logger.LogMessageToEmail(log, MessageLevel.Warning);
                        return val;
                    }
                    val = new TimeOfDay(tempDateTime.Hour, tempDateTime.Minute, tempDateTime.Second);
                }
            }
            return val;
        }
    }
}
