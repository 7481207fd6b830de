using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// The container for the structured logging data
    /// </summary>
    public class SystemData
    {
        /// <summary>
        /// The containerId value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "container_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ContainerId { get; set; }

        /// <summary>
        /// The containerTag value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "container_tag", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ContainerTag { get; set; }

        /// <summary>
        /// The process name value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "process_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ProcessName { get; set; }

        /// <summary>
        /// The process id value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "process_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ProcessId { get; set; }

        /// <summary>
        /// The version value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "process_version", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ProcessVersion { get; set; }

        /// <summary>
        /// The type value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Type { get; set; }

        /// <summary>
        /// The IP value the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "ip", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? IP { get; set; }

        /// <summary>
        /// The instance value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "instance", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Instance { get; set; }

        /// <summary>
        /// The start time value in the systemData container
        /// </summary>
        [JsonProperty(PropertyName = "start_time")]
        public string? StartTime { get; set; }

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
        /// <summary>
        /// Gets the system data values associated with the current process
        /// </summary>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public static SystemData GetDefault()
        {
            // Stays null if GetCurrentProcess throws, so the overload below gets null instead of
            // the exception reaching the caller.
            Process? process = null;
            try
            {
                // get snapshot of current process
                process = Process.GetCurrentProcess();
            }
            catch
            {
                // no info
            }

            // A null process still yields a record: the environment variables and machine name are
            // filled even when the process snapshot could not be taken.
            return GetDefault(process);
        }
        /// <summary>
        /// Gets the system data values associated with the specified process
        /// </summary>
        ///  <param name="process"></param>
        /// <returns></returns>
        public static SystemData GetDefault(Process? process)
        {
            // Fields read from a null process stay null, so DefaultValueHandling.Ignore drops them
            // from the JSON, except start_time, which is written as null.
            return new SystemData()
            {
                ProcessName = process?.ProcessName,
                ContainerId = Environment.GetEnvironmentVariable("CONTAINERID"),
                ContainerTag = Environment.GetEnvironmentVariable("CONTAINERTAG"),
                IP = Environment.GetEnvironmentVariable("HOSTIP"),
                Type = Environment.GetEnvironmentVariable("MSDASHNAME"),
                Instance = Environment.MachineName,
                ProcessId = Convert.ToString(process?.Id),
                StartTime = Convert.ToString(process?.StartTime),
            };
        }
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
    }
}
