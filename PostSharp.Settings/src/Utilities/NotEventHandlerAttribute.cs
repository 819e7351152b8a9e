using System;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Marks an async method that looks like an event handler but is awaited by its callers.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class NotEventHandlerAttribute : Attribute
    {
    }
}
