using System;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace LaserAppListener.Filters
{
    /// <summary>
    /// Lets one request per client address through to the action it marks within a second; another
    /// request inside that time is answered 429 Too Many Requests.
    /// </summary>
    public class ThrottleAttribute : ActionFilterAttribute
    {
        private static readonly ConcurrentDictionary<string, DateTime> lastRequests = new ConcurrentDictionary<string, DateTime>();

        private const int Seconds = 1;

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            string key = context.ActionDescriptor.DisplayName + "|" + context.HttpContext.Connection.RemoteIpAddress;
            DateTime now = DateTime.UtcNow;
            if (lastRequests.TryGetValue(key, out DateTime last) && now - last < TimeSpan.FromSeconds(Seconds))
            {
                context.Result = new StatusCodeResult(StatusCodes.Status429TooManyRequests);
            }
            else
            {
                lastRequests[key] = now;
            }
        }
    }
}
