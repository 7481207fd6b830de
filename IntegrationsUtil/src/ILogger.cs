namespace IntegrationsUtil
{
    /// <summary>
    /// A logger that writes both to the log file and to the e-mail notifications.
    /// </summary>
    public interface ILogger : IFileLogger, IEmailLogger
    {
    }
}
