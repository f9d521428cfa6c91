/*
 * Registry of renderers keyed by type, filled by scanning an assembly, held in a concurrent
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Lannoto.Common.Tracing.Formatters
{

    public interface IRendererContainer
    {
        void AddRenderersForAssembly(Assembly assembly);
        ConcurrentDictionary<Type, RendererInfo> Renderers { get; }
    }

}
