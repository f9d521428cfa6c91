/*
 * Wraps one renderer instance built through its parameterless constructor. Its Render method and
 * Precedence are found by reflection and its Render is invoked by reflection.
 */
namespace Lannoto.Common.Tracing.Formatters
{
    using Lannoto.Common.Tracing.Factories;
    using System;
    using System.CodeDom.Compiler;
    using System.Reflection;

    public sealed class RendererInfo : IDisposable
    {
        private readonly MethodInfo renderMethod;
        private readonly object rendererInstance;

        public uint Precedence { get; private set; }

        public RendererInfo(Type rendererType, Type renderedType)
        {
            this.rendererInstance = Activator.CreateInstance(rendererType);
            // Matching the exact parameter types picks the right overload on a renderer that has
            // several, such as DateTimeRenderer.
            this.renderMethod = rendererType.GetMethod("Render", new[] { renderedType, typeof(IndentedTextWriter) });

            var precedenceProperty = rendererType.GetProperty("Precedence");
            // Precedence is read once here; a later change on the instance is not seen.
            this.Precedence = (uint)precedenceProperty.GetValue(this.rendererInstance);
        }

        public void Render(object detail, IndentedTextWriter writer)
        {
            this.renderMethod.Invoke(this.rendererInstance, new object[] { detail, writer } );
        }

        public void Dispose()
        {
            // Disposal of the renderer instance is handed to FactoryManager.TryDispose.
            FactoryManager.TryDispose(rendererInstance);
        }
    }
}
