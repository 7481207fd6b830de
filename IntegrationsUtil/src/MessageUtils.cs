/*
 * Builds a multi-line text report of an exception: first the call path leading to this method,
 * then the message and stack trace of each exception in the inner-exception chain.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace IntegrationsUtil
{
    internal static class MessageUtils
    {
        public static string ExceptionToString(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // Each section is guarded separately, so a failure partway through still returns
            // whatever text was built so far.
            try
            {
                sb.AppendLine("Exception encountered, stack trace:");
                try
                {
                    // Skipping one frame leaves out this method itself. Up to four frames of the
                    // calling code are listed, not frames from where ex was thrown.
                    var st = new StackTrace(1);
                    for (var i = 0; i < Math.Min(4, st.FrameCount); i++)
                    {
                        var sf = st.GetFrame(i);
                        var mi = sf.GetMethod();
                        var t = mi.ReflectedType;
                        var ns = t.Namespace;

                        sb.AppendLine("  " + ns + "." + t.Name + "." + mi.Name);
                    }
                }
                catch (Exception) { }

                sb.AppendLine("Exception details:");
                try
                {
                    Exception currentException = ex;

                    while (currentException != null)
                    {
                        sb.AppendLine($"  Message: {currentException.Message}");
                        sb.AppendLine($"  Stack trace: {currentException.StackTrace}");
                        currentException = currentException.InnerException;
                    }
                }
                catch (Exception) { }
            }
            catch (Exception) { }
            return sb.ToString();
        }
    }
}
