namespace Lannoto.Common.Tracing.Formatters
{
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Tracing.Factories;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public sealed class TextRenderer : InstanceHolder, ITextRenderer
    {
        private readonly IRendererContainer rendererContainer;

        public TextRenderer(IRendererContainer rendererContainer)
        {
            this.rendererContainer = rendererContainer;
            // Constructing a TextRenderer registers this assembly's renderers into the given
            // container. A second construction on the same container adds nothing new, because
            // TryAdd skips duplicates.
            rendererContainer.AddRenderersForAssembly(this.GetType().Assembly);
        }

        /// <summary>
        /// Render the object in the most advanced method available.
        /// 
        /// This prioritizes <see cref="IRenderable"/> over <see cref="IRenderableAsProperties"/>
        /// and the registered object to renderer mapping.
        /// </summary>
        /// <param name="detail">The detail to render.</param>
        /// <param name="writer">The writer to use to render the detail.</param>
        public void Render(object detail, IndentedTextWriter writer)
        {
            // Null is written as "(null)" here, unlike FormatDetail, which returns an empty string
            // before reaching this method.
            if (detail == null)
            {
                writer.WriteLine(basicFormatter.NullString);
                return;
            }

            // Handle strings specifically.
            if (detail is String)
            {
                // Strings are handled before any renderer lookup, so they are never matched by a
                // base-type renderer.
                writer.WriteLine(detail);
                return;
            }

            // Handle IRenderable classes.
            if (detail is IRenderable renderable)
            {
                renderable.RenderTo(writer);
                return;
            }

            // Handle IRenderableAsProperties 
            if (detail is IRenderableAsProperties asProperties)
            {
                // The properties are rendered by calling Render again, so the dictionary goes
                // through the same lookup as any other detail.
                var properties = new Dictionary<string, object>();
                asProperties.RenderTo(properties);

                // And render the dictionary as well.
                Render(properties, writer);
                return;
            }

            // Handle typed detail renderers.
            if (this.rendererContainer.Renderers.TryGetValue(detail.GetType(), out RendererInfo renderer))
            {
                // An exact type match wins regardless of precedence.
                renderer.Render(detail, writer);
                return;
            }

            // Not done yet, so maybe there's a basetype renderer, find the one with highest precedence.
            Type detailType = detail.GetType();
            // This scans all renderers on every call. The highest-precedence assignable type wins,
            // and among equal precedences the pick follows dictionary enumeration order.
            var elemOrDefault = rendererContainer.Renderers
                .Where(r => r.Key.IsAssignableFrom(detailType))
                .OrderByDescending(r => r.Value.Precedence).FirstOrDefault();
            // A default pair has a null key, which means no renderer applies. The detail then
            // falls back to an invariant Convert.ToString.
            if (elemOrDefault.Equals(default(KeyValuePair<Type, RendererInfo>)))
            {
                writer.WriteLine(Convert.ToString(detail, CultureInfo.InvariantCulture));
            }
            else
            {
                elemOrDefault.Value.Render(detail, writer);
            }

        }
    }
}
