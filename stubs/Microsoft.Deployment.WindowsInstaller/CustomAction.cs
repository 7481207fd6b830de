// Stands in for Microsoft.Deployment.WindowsInstaller's CustomActionAttribute, which marks the
// methods a host may call as custom actions, and ActionResult, what such a method answers.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
    }
}
