namespace IntegrationsUtil
{
    /// <summary>
    /// Severity of one message, most severe first. A message is logged when its value is no
    /// greater than the configured NotificationLevel.
    /// </summary>
    public enum MessageLevel
    {
        Error = 0,
        Warning = 1,
        Information = 2,
        COMPLETE = 3
    }
}
