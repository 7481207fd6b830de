// Does the installer's part for one custom action of MireVex or TorroVex: a session holding the
// CustomActionData, the call of the [CustomAction] method, then its result, log and the properties
// it set. IIS's configuration is the file named by IIS_APPLICATIONHOST_CONFIG; when that is unset,
// a temporary copy of the sample applicationHost.config beside this program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: CustomActionRunner <MireVex|TorroVex> <custom action> [CustomActionData]");
    return 2;
}

if (Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG") == null)
{
    string copy = Path.Combine(Path.GetTempPath(), "applicationHost." + Guid.NewGuid().ToString("N") + ".config");
    File.Copy(Path.Combine(AppContext.BaseDirectory, "applicationHost.config"), copy);
    Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", copy);
}
Console.WriteLine("applicationHost.config: " + Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG"));

MethodInfo action = Assembly.Load(args[0]).GetTypes()
    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
    .SingleOrDefault(m => m.Name == args[1] && m.GetCustomAttribute<CustomActionAttribute>() != null);
if (action == null)
{
    Console.Error.WriteLine("no custom action " + args[1] + " in " + args[0]);
    return 2;
}

var properties = new Dictionary<string, string>();
if (args.Length > 2)
    properties["CustomActionData"] = args[2];
var session = new Session(properties);

var result = (ActionResult)action.Invoke(null, new object[] { session });

Console.WriteLine("Result: " + result);
Console.WriteLine("Log:");
foreach (string line in session.LogLines)
    Console.WriteLine("  " + line);
Console.WriteLine("Properties set:");
foreach (var p in session.Properties.Where(p => !properties.TryGetValue(p.Key, out string before) || before != p.Value))
    Console.WriteLine("  " + p.Key + " = " + p.Value);
return 0;
