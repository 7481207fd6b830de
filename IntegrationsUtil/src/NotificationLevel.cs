namespace IntegrationsUtil
{
    /// <summary>
    /// How much a logger lets through, read from configuration text. Each value lets through the
    /// message level of the same name and every more severe one; e_None lets nothing through, and
    /// the default value is Error.
    /// </summary>
    public enum NotificationLevel
    {
        e_None = -1,
        Error = MessageLevel.Error,
        Warning = MessageLevel.Warning,
        Information = MessageLevel.Information,
        COMPLETE = MessageLevel.COMPLETE
    }
}
