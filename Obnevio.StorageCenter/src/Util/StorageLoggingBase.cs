/*
 * Builds readable names of the form Type.Method, turning generic types into a Name<Args> form.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obnevio.StorageCenter.Util
{
    public class StorageLoggingBase
    {
        /// <summary>
        /// CallerMemberName fills in the caller's name, and GetType() gives the runtime type, so a
        /// subclass reports its own name.
        /// </summary>
        protected string GetCurrentMethodName([CallerMemberName]string methodName = "")
        {
            return $"{GetType().GetFriendlyName()}.{methodName}";
        }
    }

    public static class TypeNameExtensions
    {
        public static string GetFriendlyName(this Type type)
        {
            string friendlyName = type.Name;
            if (type.IsGenericType)
            {
                int iBacktick = friendlyName.IndexOf('`');
                if (iBacktick > 0)
                {
                    friendlyName = friendlyName.Remove(iBacktick);
                }
                friendlyName += "<";
                Type[] typeParameters = type.GetGenericArguments();
                // Arguments use plain Name, so Dictionary<string, List<int>> gives
                // Dictionary<String,List`1>.
                friendlyName += string.Join(",", typeParameters.Select(t => t.Name));
                friendlyName += ">";
            }

            return friendlyName;
        }
    }
}
