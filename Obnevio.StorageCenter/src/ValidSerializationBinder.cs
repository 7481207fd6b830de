/*
 * Limits the types a serialization formatter may bind to those whose assembly full name is in a
 * set. The set is filled by a breadth-first walk of assembly references starting from one
 * assembly, with mscorlib and System.Core added on each walk, and a text log of that walk is kept.
 * BindToType then resolves allowed names with Type.GetType and throws SerializationException for
 * any other assembly, quoting the set and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Obnevio.StorageCenter
{
    public sealed class ValidSerializationBinder : SerializationBinder
    {
        /// <summary>
        /// Compared by exact full name, so a different version, culture or public key token of a
        /// listed assembly is rejected. Empty until Initialize or IterativelyFindAssemblies runs;
        /// until then every bind throws.
        /// </summary>
        private HashSet<string> AssemblySet = new HashSet<string>();
        private string initializationLog;
        private static readonly string mscorlibAssemblyName;
        private static readonly string systemCoreAssemblyName;

        /// <summary>
        /// Loads both assemblies once per process to learn their full names for the set.
        /// </summary>
        static ValidSerializationBinder()
        {
            var mscorlibAssembly = Assembly.Load("mscorlib");
            mscorlibAssemblyName = mscorlibAssembly.FullName;

            var coreAssembly = Assembly.Load("System.Core");
            systemCoreAssemblyName = coreAssembly.FullName;
        }

        public void Initialize()
        {
            // GetCallingAssembly gives the assembly whose code called Initialize, which becomes
            // the root of the walk.
            var callingAssembly = Assembly.GetCallingAssembly();
            IterativelyFindAssemblies(callingAssembly);
        }

        public void IterativelyFindAssemblies(Assembly assembly)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;

            sb.Append("On iterating");

            //queue to push assemblies that still require depenency extraction
            Queue<Assembly> assemblyQueue = new Queue<Assembly>();

            // Consider assemblies by default
            this.AssemblySet.Add(mscorlibAssemblyName);
            this.AssemblySet.Add(systemCoreAssemblyName);

            this.AssemblySet.Add(assembly.FullName);
            sb.Append("Assembly fullname: " + assembly.FullName + "\r\n");

            assemblyQueue.Enqueue(assembly);

            while (assemblyQueue.Count != 0)
            {
                // get next element to extract
                Assembly currentAssembly = assemblyQueue.Dequeue();

                // evaluate referenced assemblies and obtain new AssemblyName's to evaluate
                foreach (AssemblyName referencedAssemblyName in currentAssembly.GetReferencedAssemblies())
                {
                    // load all reference assemblies to include any lazy loaded assemblies
                    try
                    {
                        // Loading each reference is what lets its own references be read; a failed
                        // load is logged below and its references are not followed.
                        Assembly referencedAssembly = Assembly.Load(referencedAssemblyName);

                        // The set check stops the walk from revisiting an assembly, so reference
                        // cycles end.
                        if (!this.AssemblySet.Contains(referencedAssembly.FullName))
                        {
                            this.AssemblySet.Add(referencedAssembly.FullName);
                            sb.Append(string.Format("Referenced assembly ({0}) {1} \r\n", count++, referencedAssembly.FullName));
                            assemblyQueue.Enqueue(referencedAssembly);
                        }
                    }
                    catch (FileNotFoundException expFnf)
                    {
                        sb.Append(string.Format("Referenced assembly file not found exp ({0}) {1} \r\n", count++, expFnf.Message));
                    }
                    catch (FileLoadException expFl)
                    {
                        sb.Append(string.Format("Referenced assembly file load exp ({0}) {1} \r\n", count++, expFl.Message));
                    }
                    catch (BadImageFormatException expBif)
                    {
                        sb.Append(string.Format("Referenced assembly bad image format exp ({0}) {1} \r\n", count++, expBif.Message));
                    }
                }
            }

            // Each call replaces the log, while the set keeps growing across calls.
            this.initializationLog = sb.ToString();
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            if (!AssemblySet.Contains(assemblyName))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Missing assembly when deserializing! Consider add the assembly by default if it belongs to Microsoft.");
                sb.Append("Expected: TypeName: " + typeName + "\r\n AssemblyName: " + assemblyName + "\r\n");
                sb.Append(string.Format("Loaded assemblies (Count {0}): \r\n", AssemblySet.Count));
                var i = 1;
                foreach (var loadedAssemblyName in AssemblySet)
                {
                    sb.Append(string.Format("{0}. {1}\r\n", i++, loadedAssemblyName));
                }

                sb.Append(this.initializationLog);
                throw new SerializationException(sb.ToString());
            }

            // The assembly-qualified name makes Type.GetType look in the named assembly; this
            // overload returns null rather than throwing when the type is not found.
            return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
        }
    }
}
