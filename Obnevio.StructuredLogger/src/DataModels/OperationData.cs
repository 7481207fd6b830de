using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents information regarding an operation (group of http calls).
    /// </summary>
    public class OperationData
    {
        /// <summary>
        /// http header key where the Nginx Operation Id is found
        /// </summary>
        public const string NginxOperationId = "X-OperationID";
        /// <summary>
        /// http header key where the Operation start time is found
        /// </summary>
        public const string StartTimeHeader = "X-Start-Time";
        /// <summary>
        /// http header key where the Operation type is found
        /// </summary>
        public const string OperationTypeHeader = "X-Operation-Type";

        /// <summary>
        /// The root node upstream to where the call originated from.
        /// </summary>
        [JsonProperty("root_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string RootId { get; set; }

        /// <summary>
        /// The direct upstream node where this request originated from.
        /// </summary>
        [JsonProperty("parent_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ParentId { get; set; }

        /// <summary>
        /// If an operation is attempted for the nth time, records the "attempt #". 0 == first attempt, 1 = first retry
        /// </summary>
        [JsonProperty("attempt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Attempt { get; set; }

        /// <summary>
        /// Indicates whether an end user is waiting as part of this operation or not.
        /// </summary>
        [JsonProperty("is_user_waiting", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsUserWaiting { get; set; }

        /// <summary>
        /// The current time duration already spent on this event
        /// </summary>
        [JsonProperty("current_latency", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double CurrentLatency
        {
            get
            {
                // This is computed on every read, including during serialization, so its value
                // depends on when the event is written.
                return (DateTime.UtcNow - StartTime).TotalMilliseconds;
            }
        }
        /// <summary>
        /// Start time of the entry application.
        /// </summary>
        [JsonProperty("start_time", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The operation type (eg int.document_copy_for_annotations)
        /// </summary>
        [JsonProperty("operation_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string OperationType { get; set; }

        /// <summary>
        /// The duration of the timeout for the originating request
        /// </summary>
        [JsonProperty("operation_timeout", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TimeSpan? TimeOut { get; set; }

        /// <summary>
        /// Given an http header, will append operation id field to the operation 
        /// data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="operationData">
        /// will modify the operation data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateOperationIdData(string header, ref OperationData operationData)
        {
            // A null or empty header returns false and leaves operationData untouched.
            if (String.IsNullOrEmpty(header))
            {
                return false;
            }
            else if (!String.IsNullOrEmpty(operationData?.ParentId))
            {
                // An existing ParentId is never overwritten, so the first operation-id header wins
                // and later ones report false.
                return false;
            }

            // Splits "parent;root". For example, "a;b" gives ParentId "a" and RootId "b", while
            // "a" alone sets both to "a". A header of only ';' characters returns true but changes
            // nothing.
            string[] headerParts = header.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (headerParts.Length >= 1)
            {
                if (operationData == null)
                {
                    operationData = new OperationData();
                }

                operationData.ParentId = headerParts[0];
                operationData.RootId = operationData.ParentId;

                if (headerParts.Length >= 2)
                {
                    operationData.RootId = headerParts[1];
                }
            }

            return true;
        }

        /// <summary>
        /// Given a start time http header, will append the start time and time out 
        /// fields to the operation  data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="operationData">
        /// will modify the operation data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateStartTimeHeader(string header, ref OperationData operationData)
        {
            if (String.IsNullOrEmpty(header))
            {
                return false;
            }

            string[] headerParts = header.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (headerParts.Length >= 1)
            {
                // The timestamp is read as UTC when it carries no zone. If it fails to parse, the
                // method returns false and ignores any timeout part.
                if (!DateTime.TryParse(headerParts[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime timestampResult))
                {
                    return false;
                }

                if (operationData == null)
                {
                    operationData = new OperationData();
                }

                operationData.StartTime = timestampResult;
                if (headerParts.Length >= 2)
                {
                    // The timeout is read in the invariant culture it is written in. An invalid
                    // timeout is skipped, while the start time is still kept.
                    if (double.TryParse(headerParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double timeOutResult))
                    {
                        operationData.TimeOut = TimeSpan.FromMilliseconds(timeOutResult);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Given an operation type http header, will append the operation type and user waiting indication
        /// fields to the operation  data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="operationData">
        /// will modify the operation data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateOperationTypeHeader(string header, ref OperationData operationData)
        {
            if (String.IsNullOrEmpty(header))
            {
                return false;
            }

            // Splits "type;isUserWaiting", for example "copy;true". A flag that is not a valid
            // boolean leaves IsUserWaiting unchanged.
            string[] headerParts = header.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (headerParts.Length >= 1)
            {
                if (operationData == null)
                {
                    operationData = new OperationData();
                }

                operationData.OperationType = headerParts[0];

                if (headerParts.Length >= 2)
                {
                    if (bool.TryParse(headerParts[1], out bool isUserWaitingResult))
                    {
                        operationData.IsUserWaiting = isUserWaitingResult;
                    }
                }
            }
            return true;
        }
    }
}
