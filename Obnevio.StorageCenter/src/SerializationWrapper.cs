using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Concurrent;

namespace Obnevio.StorageCenter
{
    public class WebStorageSerializationException : SerializationException
    {

    }

    public class SerializationWrapper
    {
        /// <summary>
        /// Customize the types of objects you can de-serialize in a web storage session.
        /// </summary>
        private static ConcurrentDictionary<string, ValidSerializationBinder> binderDict = new ConcurrentDictionary<string, ValidSerializationBinder>();

        /// <summary>
        /// Null-safe wrapper for de-serialize.
        /// </summary>
        public static DataType Deserialize<DataType>(byte[] data)
        {
            // Null or empty input yields default(DataType) rather than a stream error.
            if (data == null || data.Length == 0)
            {
                return default;
            }
            using (MemoryStream memStream = new MemoryStream(data))
            {
                return SerializationWrapper.Deserialize<DataType>(memStream);
            }
        }

        /// <summary>
        /// Most.of this method is security check. We will only deserialize object from our own assemblies
        /// </summary>
        public static DataType Deserialize<DataType>(Stream memStream)
        {
            // perform secure deserialization
            // https://www.owasp.org/index.php/Deserialization_of_untrusted_data

            // the custom binder we specify will further help binding these types (as well as their subclass implementations) 
            // during deserialization
            var formatter = new BinaryFormatter();

            // here we collect the full list of types we need to deserialize. This is necessary because the formatter 
            // would make .net type load call under the hood, and we need to feed in all the security info prior to 
            // deserialization, so that the appropriate security checks could be enforced.
            Type storingType = typeof(DataType);
            // A binder is built once per requested type and cached by assembly-qualified name.
            // Concurrent first calls may each build one, and the last write wins.
            if (!binderDict.TryGetValue(storingType.AssemblyQualifiedName, out var binder))
            {
                binder = new ValidSerializationBinder();
                var queue = new Queue<Type>();
                queue.Enqueue(storingType);
                // Visited names stop repeated work when a type argument recurs, e.g.
                // Dictionary<string, string>.
                var visitedSet = new HashSet<string>();
                while (queue.Count > 0)
                {
                    var currentType = queue.Dequeue();
                    if (!visitedSet.Contains(currentType.AssemblyQualifiedName))
                    {
                        // Passes the assembly of the type and of each generic argument to the
                        // binder, e.g. for List<Foo> both the core library and Foo's assembly.
                        binder.IterativelyFindAssemblies(currentType.Assembly);
                        // Only generic arguments are walked; the field and base types of those
                        // types are not visited here.
                        if (currentType.GenericTypeArguments != null)
                        {
                            foreach (var typeArgument in currentType.GenericTypeArguments)
                            {
                                queue.Enqueue(typeArgument);
                            }
                        }
                        visitedSet.Add(currentType.AssemblyQualifiedName);
                    }
                }
                binderDict[storingType.AssemblyQualifiedName] = binder;
            }

            // Attached before Deserialize so every type load goes through the binder.
            formatter.Binder = binder;
            // The cast throws InvalidCastException if the stream holds another type.
            return (DataType)formatter.Deserialize(memStream);
        }
    }
}
