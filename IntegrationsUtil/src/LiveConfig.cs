/*
 * Keeps a typed copy of an XML configuration file in memory and reloads it when a file watcher
 * reports a write to that file. The constructor starts watching at once. ConfigData loads lazily
 * on first read, while the change handler reloads eagerly; both go through
 * DeserializeFromXMLWithPath, which parses with XmlSerializer and raises DeserializeFromXMLEvent
 * with the new and previous values. The getter, the handler, the parser and Dispose all share
 * m_lock, so a reload, a lazy load and a dispose never overlap. Dispose stops the watcher and
 * clears the cached data.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace IntegrationsUtil
{
    public class LiveConfig<T> : IDisposable
    {
        /// <summary>
        /// Handlers receive the new and old configuration as object; after a failed parse the new
        /// one is default(T).
        /// </summary>
        public delegate void DeserializeFromXMLEventHandler(
            object newConfig,
            object oldConfig);

        public event DeserializeFromXMLEventHandler DeserializeFromXMLEvent;

        private readonly object m_lock = new object();
        private readonly string m_configParentFolder;
        private readonly string m_configFileName;
        private FileSystemWatcher m_Watcher = null;
        private string m_configFileLocation = "";
        private T m_configData = default;
        private DateTime lastTimeRead = DateTime.MinValue;

        public T ConfigData
        {
            get
            {
                if (m_configData == null)
                {
                    // lastTimeRead is never updated, so it stays at DateTime.MinValue.
                    if (!string.IsNullOrEmpty(m_configFileLocation) && File.GetLastWriteTime(m_configFileLocation) > lastTimeRead)
                    {
                        // Under the same lock as the change handler, so a stale read never
                        // overwrites the configuration it has just reloaded.
                        lock (m_lock)
                        {
                            m_configData = DeserializeFromXML();
                        }
                    }
                }
                return m_configData;
            }
        }

        private readonly IFileLogger logger;

        /// <summary>
        /// path must name an existing directory, because FileSystemWatcher.Path rejects one that
        /// does not exist; the file itself is only opened when the configuration is loaded.
        /// </summary>
        public LiveConfig(string path, string fileName, IFileLogger logger)
        {
            m_configParentFolder = path;
            m_configFileName = fileName;
            m_Watcher = new FileSystemWatcher();
            this.logger = logger;

            // Watch for changes in LastWrite times.
            m_Watcher.Path = path;
            m_configFileLocation = Path.Combine(m_Watcher.Path, fileName);
            // Only LastWrite changes to this one file name, set as the filter below, raise
            // Changed.
            m_Watcher.NotifyFilter = NotifyFilters.LastWrite;

            // Add event handlers.
            m_Watcher.Changed += OnConfigFileChanged;

            // Only watch the configuration file.
            m_Watcher.Filter = m_configFileName;
            // Begin watching.
            m_Watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            // Under the lock, so a change handler never restarts a watcher disposed meanwhile.
            lock (m_lock)
            {
                if (m_Watcher != null)
                {
                    m_Watcher.EnableRaisingEvents = false;
                    m_Watcher.Dispose();
                }
                m_Watcher = null;

                m_configData = default;
            }
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Events stay off for the whole reload, so writes during the one-second pause and
                // the parse start no further handler calls.
                m_Watcher.EnableRaisingEvents = false;

                Thread.Sleep(1000);
                lock (m_lock)
                {
                    logger.LogMessageToFile("Configuration File Change Detected; reloading configuration file", MessageLevel.Information);
                    m_configData = DeserializeFromXML();
                }
            }
            finally
            {
                // continue watching, unless Dispose ran while the handler slept or reloaded
                lock (m_lock)
                {
                    if (m_Watcher != null) m_Watcher.EnableRaisingEvents = true;
                }
            }
        }

        private void SerializeToXML(T configuration)
        {
            var xsSub = new XmlSerializer(typeof(T));
            string path = m_configFileLocation ?? Path.Combine(m_configParentFolder, m_configFileName);
            using (TextWriter tw = new StreamWriter(path))
            {
                xsSub.Serialize(tw, configuration);
                tw.Close();
            }
        }

        private T DeserializeFromXML()
        {
            return DeserializeFromXMLWithPath(m_configFileLocation);
        }

        private T DeserializeFromXMLWithPath(string path)
        {
            // The previous value is captured before parsing so the event can report it alongside
            // the new one.
            var oldConfig = m_configData;
            T newConfig = default;
            try
            {
                // Monitor locks are reentrant, so taking m_lock again here does not block when the
                // getter or the change handler already holds it.
                lock (m_lock)
                {
                    var xs = new XmlSerializer(typeof(T));

                    using (TextReader tr = new StreamReader(path))
                    {
                        newConfig = (T)xs.Deserialize(tr);
                        tr.Close();
                    }

                    logger.LogMessageToFile("DeserializeFromXMLWithPath Firing OnDeserializeFromXML Callback", MessageLevel.Information);
                }
            }
            catch (Exception e)
            {
                // On any read or parse failure newConfig stays default(T), and that is what the
                // getter or the handler stores as the current configuration.
                var ex = new Exception(string.Format("An error occurred reading/parsing in the configuration file at {0}", path), e);
                logger.LogExceptionToFile(ex);
                logger.ForceLogMessageToFile(ex.Message, MessageLevel.Error);
                logger.ForceLogMessageToFile(e.Message, MessageLevel.Error);
            }
			finally
			{
				// Runs whether or not parsing succeeded, so subscribers also learn of failures, as
				// a default new value.
				OnDeserializeFromXML(newConfig, oldConfig);
			}
			return newConfig;
        }

        private void OnDeserializeFromXML(T newConfig, T oldConfig)
        {
            // Exceptions thrown by subscribers are swallowed so they cannot abort a reload.
            try
            {
                DeserializeFromXMLEvent?.Invoke(newConfig, oldConfig);
            }
            catch (Exception)
            {
            }
        }
    }
}
