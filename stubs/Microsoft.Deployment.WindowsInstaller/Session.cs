// Stands in for Microsoft.Deployment.WindowsInstaller.Session (Windows Installer's custom action
// session), which only a running Windows Installer can hand out. A host creates it with the
// properties of the install and reads back the log and the properties afterwards.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        public Session(IDictionary<string, string> properties)
        {
            Properties = new Dictionary<string, string>(properties);
        }

        /// <summary>The install's properties, as the host sees them.</summary>
        public IDictionary<string, string> Properties { get; }

        /// <summary>The lines written with <see cref="Log"/>, in order.</summary>
        public IList<string> LogLines { get; } = new List<string>();

        /// <summary>A property not set reads as an empty string; setting one empty removes it.</summary>
        public string this[string property]
        {
            get { return Properties.TryGetValue(property, out string value) ? value : string.Empty; }
            set
            {
                if (string.IsNullOrEmpty(value)) Properties.Remove(property);
                else Properties[property] = value;
            }
        }

        public void Log(string msg)
        {
            LogLines.Add(msg);
        }
    }
}
