using Obnevio.StorageCenter.Util;
using System;
using System.Diagnostics;
using System.Threading;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// for doing latency measurement, the result will be logged into debug and API performance log file
    /// </summary>
    public class PerformanceLogger : IDisposable
    {
        private string m_message;
        private Stopwatch m_stopwatch;
        readonly IStorageContext storageContext;
        readonly StorageTech storageTech;
        bool m_tracePerformance;
        readonly string m_callingMethodName = "";
        string m_sessionId;
        DateTime m_timestamp = DateTime.MinValue;

        /// <summary>
        /// The constructor of <see cref="PerformanceLogger"/>.
        /// </summary>
        /// <param name="tracePerformance">
        /// - If <see langword="false"/>, a <see cref="PerformanceEvent"/> will not be triggered. <br/>
        /// - If <see langword="true"/>, a <see cref="PerformanceEvent"/> will be triggered <br/>
        ///         1. if <see cref="IStorageContext.IsPerformanceMonitoringEnabled"/> is <see langword="true"/> and <br/>
        ///         2. <see cref="IStorageContext.MinLogLevel"/> matches perf log lvl (i.e. not filtered) <br/>
        /// </param>
        public PerformanceLogger(bool tracePerformance, string callingMethodName, IStorageContext storageContext, StorageTech storageTech)
        {
            m_callingMethodName = callingMethodName;
            this.storageContext = storageContext;
            this.storageTech = storageTech;
            // Tracing needs both the caller's request and the context switch; if either is off, no
            // event is raised.
            m_tracePerformance = tracePerformance && storageContext.IsPerformanceMonitoringEnabled;

            // The stopwatch starts only when something will use it; Dispose and AddMessage do
            // nothing while it is null.
            if (storageContext.MinLogLevel <= LogLevel.Debug || m_tracePerformance)
            {
                m_stopwatch = Stopwatch.StartNew();
                m_timestamp = DateTime.Now;
            }
        }

        /// <summary>
        /// Retrieve the calling method name
        /// </summary>
        public string MethodName => m_callingMethodName;


        /// <summary>
        /// If can, please also set the session ID at the start of the function, to assist perf logging
        /// </summary>
        public void SetSessionId(string sessionId)
        {
            m_sessionId = sessionId;
        }

        /// <summary>
        /// Use this function to return log message, is null-safe.
        /// </summary>
        public string GetStorageMessage(string messageFormat, params object[] messageParams)
        {
            // Returns null when neither debug logging nor tracing will use the text, which skips
            // the formatting cost.
            if (storageContext.MinLogLevel > LogLevel.Debug && !m_tracePerformance)
            {
                return null;
            }

            string storageMessage = null;
            // Without params the format string is used verbatim, so literal braces in it need no
            // escaping.
            if (messageParams == null || messageParams.Length == 0)
            {
                storageMessage = messageFormat;
            }
            else
            {
                // string.Format throws FormatException when the placeholders exceed the supplied
                // arguments.
                storageMessage = string.Format(messageFormat, messageParams);
            }

            return $"{m_callingMethodName} {storageMessage}";
        }

        #region IDisposable
        /// <summary>
        /// The stopwatch is not stopped, so a second call logs and raises the event again.
        /// </summary>
        public void Dispose()
        {
            if (m_stopwatch == null)
            {
                return;
            }
            long elapsedTicks = m_stopwatch.ElapsedTicks;
            // Truncated, so a 0.9 ms call reports 0.
            int elapsedTime = (int)m_stopwatch.ElapsedMilliseconds;
            // Ticks give sub-millisecond precision, e.g. 1,500 ticks at 10,000,000 per second is
            // 150,000 ns, logged as 0.15ms.
            double nanoSeconds = 1000000000.0 * elapsedTicks / Stopwatch.Frequency;
            PerformanceEvent perfEvent = new PerformanceEvent()
            {
                elapsedTime = elapsedTime,
                threadId = Thread.CurrentThread.ManagedThreadId,
                timestamp = m_timestamp
            };

            string message = m_callingMethodName;
            if (!string.IsNullOrEmpty(m_message))
            {
                message = message + " " + m_message;
            }
            string elapsedMilliseconds = (nanoSeconds / 1000000).ToString("0.##");
            // Written whenever the stopwatch ran, even if only tracing started it; the logger's
            // own level then decides.
            storageContext.Logger.Debug($"{message} ({elapsedMilliseconds}ms)");
            if (m_tracePerformance)
            {
                perfEvent.message = m_message;
                perfEvent.sessionID = m_sessionId;
                perfEvent.operationType = storageTech.ToString();
                perfEvent.operationName = m_callingMethodName;
                storageContext.PerformanceEventOccurred(perfEvent);
            }
        }
        #endregion

        /// <summary>
        /// Add a performance message if performance monitoring is enabled
        /// </summary>
        public void AddMessage(string message)
        {
            // Dropped when no timing is running, since Dispose would never report it.
            if (message == null || m_stopwatch == null)
            {
                return;
            }

            if (m_message != null)
            {
                // Successive messages are joined with single spaces.
                m_message = m_message + " " + message;
            }
            else
            {
                m_message = message;
            }
        }
    }

}
