using System;

namespace Lannoto.Common.Tracing.Attributes
{
    /// <summary>
    /// Marks a class whose instances take part in tracing (they render themselves as trace
    /// details and are passed as the caller of their trace items). It carries no settings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class TraceClassAttribute : Attribute
    {
    }
}
