using IntegrationsUtil;
using Microsoft.AspNetCore.Mvc.Filters;

namespace LaserAppListener.Filters
{
    /// <summary>
    /// Logs the exception an action lets out; the framework then answers as it would without the filter.
    /// </summary>
    public class LogExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            Program.Logger.LogExceptionToFile(context.Exception, MessageLevel.Error);
        }
    }
}
