/*
 * Scans an assembly for concrete, non-array types implementing IRenderer<T>. For each renderer and
 * rendered-type pair it creates a RendererInfo and stores it under the rendered type. The first
 * registration for a type is kept. Dispose disposes every stored RendererInfo.
 */
namespace Lannoto.Common.Tracing.Formatters
{
    using Lannoto.Common.Tracing;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;

    public sealed class RendererContainer : IRendererContainer, IDisposable
    {
        private static IEnumerable<(Type, Type)> GetAllTypesImplementingOpenGenericType(Type openGenericType, Assembly assembly)
        {
            // Interfaces that come from the base type are excluded, so a derived renderer is
            // paired only with the rendered types it adds. A type with two IRenderer<T> interfaces
            // yields two pairs, e.g. DateTimeRenderer gives DateTime and DateTimeOffset.
            return from type in assembly.GetTypes()
                   where type.IsAbstract == false && type.IsInterface == false && type.IsArray == false
                   from iface in type.GetInterfaces().Except(type.BaseType?.GetInterfaces() ?? Enumerable.Empty<Type>())
                   where iface != null && iface.IsGenericType && openGenericType.IsAssignableFrom(iface.GetGenericTypeDefinition())
                   select (type, iface.GetGenericArguments()[0]);
        }

        public void AddRenderersForAssembly(Assembly assembly)
        {
            Tracer.Info("Adding renderers for " + assembly.FullName, this);
            foreach ((Type rendererType, Type renderedType) in GetAllTypesImplementingOpenGenericType(typeof(IRenderer<>), assembly))
            {
                try
                {
                    // Creating the RendererInfo constructs the renderer and reads its precedence,
                    // so failures there land in the catch below.
                    var rendererInstance = new RendererInfo(rendererType, renderedType);
                    
                    // TryAdd keeps whichever renderer registered a type first; precedence plays no
                    // part here, and a later one is only traced.
                    bool added = this.Renderers.TryAdd(renderedType, rendererInstance);

                    if (added)
                    {
                        Tracer.Verbose(String.Format("Added renderer [{0,3}] {1} -> {2}", rendererInstance.Precedence, renderedType.FullName, rendererType.FullName), this);
                    }
                    else
                    {
                        Tracer.Trace("Renderer *not* added for " + renderedType.FullName + " -> " + rendererType.FullName, this);
                    }
                }
                catch (Exception ex)
                {
                    // A failing renderer is logged as a warning and the scan moves on to the next
                    // pair.
                    Tracer.Warn("Failed to add renderer " + renderedType.FullName + " -> " + rendererType.FullName + ": " + ex, this);
                }
            }
        }

        public ConcurrentDictionary<Type, RendererInfo> Renderers { get; } = new ConcurrentDictionary<Type, RendererInfo>();

        public void Dispose()
        {
            foreach (var renderer in this.Renderers.Select(kvp => kvp.Value)) renderer.Dispose();
        }
    }
}
