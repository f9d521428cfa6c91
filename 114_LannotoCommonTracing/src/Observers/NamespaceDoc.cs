using System.Runtime.CompilerServices;

namespace Lannoto.Common.Tracing.Observers
{
    /// <summary>
    /// Contains <see cref="System.IObserver{T}"/> implementations that can be used with <see cref="Sources.TraceSource"/>
    /// </summary>
    [CompilerGenerated]
    class NamespaceDoc { }
}
