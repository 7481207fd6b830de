using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Xml.Serialization;
using Web.Util.Cloud;

namespace IntegrationsUtil
{
    /// <summary>
    /// The cloud twin of LiveConfig: holds the typed XML configuration of one tag (repository)
    /// read from a DynamoDB table and keeps it for configCacheExpiration before reading it again.
    /// When the table has no row for the tag and allowLocalFile is set, localPath/fileName is read
    /// instead.
    /// </summary>
    public class DynamoXmlConfig<T>
    {
        private readonly object m_lock = new object();
        private readonly IFileLogger m_logger;
        private readonly DynamoConfigTable m_db;
        private readonly string m_tag;
        private readonly TimeSpan m_configCacheExpiration;
        private readonly string m_localFile;
        private readonly bool m_allowLocalFile;
        private T m_configData = default;
        private DateTime m_expires = DateTime.MinValue;

        public DynamoXmlConfig(IFileLogger logger, DynamoConfigTable db, string tag, TimeSpan configCacheExpiration,
            string localPath, string fileName, IConfiguration configDefaults, bool allowLocalFile = true)
        {
            m_logger = logger;
            m_db = db;
            m_tag = tag;
            m_configCacheExpiration = configCacheExpiration;
            m_localFile = Path.Combine(localPath, fileName);
            m_allowLocalFile = allowLocalFile;
        }

        /// <summary>
        /// Never throws: a failed read is logged and gives default(T), which is not kept, so the
        /// next read tries again.
        /// </summary>
        public T ConfigData
        {
            get
            {
                lock (m_lock)
                {
                    if (m_configData == null || DateTime.UtcNow >= m_expires)
                    {
                        m_configData = Load();
                        m_expires = DateTime.UtcNow + m_configCacheExpiration;
                    }
                    return m_configData;
                }
            }
        }

        private T Load()
        {
            try
            {
                string xml = m_db.GetConfigXml(m_tag);
                if (xml == null && m_allowLocalFile && File.Exists(m_localFile))
                {
                    m_logger.LogMessageToFile(string.Format("No configuration for {0} in table {1}; reading {2}", m_tag, m_db.TableName, m_localFile), MessageLevel.Information);
                    xml = File.ReadAllText(m_localFile);
                }
                if (xml == null)
                {
                    m_logger.LogMessageToFile(string.Format("No configuration for {0} in table {1}", m_tag, m_db.TableName), MessageLevel.Warning);
                    return default;
                }
                using (var reader = new StringReader(xml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                m_logger.LogExceptionToFile(new Exception(string.Format("An error occurred reading the configuration of {0} from table {1}", m_tag, m_db.TableName), e));
                return default;
            }
        }
    }
}
