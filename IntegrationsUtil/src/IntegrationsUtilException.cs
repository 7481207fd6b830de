/*
 * Exception type thrown by this library's helpers, offering the standard empty, message and
 * inner-exception constructors.
 */
using System;

namespace IntegrationsUtil
{
    public class IntegrationsUtilException : Exception
    {
        public IntegrationsUtilException()
        {
        }

        public IntegrationsUtilException(string message) : base(message)
        {

        }

        public IntegrationsUtilException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
