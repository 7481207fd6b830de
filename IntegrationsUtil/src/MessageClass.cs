using System;

namespace IntegrationsUtil
{
    /// <summary>
    /// One stored error message; serializable so it can be kept in Redis.
    /// </summary>
    [Serializable]
    public class MessageClass
    {
        public string Message { get; set; }
        public MessageLevel Level { get; set; }

        public MessageClass(string message, MessageLevel level)
        {
            Message = message;
            Level = level;
        }
    }
}
