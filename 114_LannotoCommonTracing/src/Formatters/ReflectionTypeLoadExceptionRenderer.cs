namespace Lannoto.Common.Tracing.Formatters
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// <see cref="ReflectionTypeLoadException"/> renderer that takes care of all properties 
    /// of the exception including its <see cref="ReflectionTypeLoadException.LoaderExceptions"/>
    /// and <see cref="ReflectionTypeLoadException.Types"/>.
    /// </summary>
    public sealed class ReflectionTypeLoadExceptionRenderer : ExceptionRenderer, IRenderer<ReflectionTypeLoadException>
    {
        /// <summary>
        /// The precedence of the <see cref="ReflectionTypeLoadException"/> renderer: 200.
        /// </summary>
        public override uint Precedence
        {
            // Precedence only ranks base-type fallbacks. An exact type match in TextRenderer wins
            // regardless of this value.
            get { return 200; }
        }

        /// <summary>
        /// Populates the extra fields from the base class with the extra fields
        /// - <see cref="ReflectionTypeLoadException.Types"/> and 
        /// <see cref="ReflectionTypeLoadException.LoaderExceptions"/>.
        /// </summary>
        /// <param name="ex">The exception to render.</param>
        /// <param name="exceptionFields">The dictionary to add the properties to.</param>
        protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
        {
            // Let the base do the work.
            base.PopulateExtraFields(ex, exceptionFields);

            // Cast directly to known type.
            var tlex = (ReflectionTypeLoadException)ex;

            // The offending types.
            exceptionFields.Add("Types", tlex.Types);

            // Any exceptions from loading the offending types.
            exceptionFields.Add("LoaderExceptions", tlex.LoaderExceptions);
        }

        /// <summary>
        /// Renders the given reflection type load exception to the given <see cref="IndentedTextWriter"/>.
        /// Delegates to the base implementation.
        /// </summary>
        /// <param name="ex">The exception to render.</param>
        /// <param name="writer">The writer to render the reflection type load exception to.</param>
        public void Render(ReflectionTypeLoadException ex, IndentedTextWriter writer)
        {
            // This overload must exist with exactly this parameter type, because RendererInfo
            // finds Render by the rendered type and the IndentedTextWriter.
            base.Render(ex, writer);
        }
    }
}
