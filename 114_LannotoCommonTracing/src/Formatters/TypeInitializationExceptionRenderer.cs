namespace Lannoto.Common.Tracing.Formatters
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;

    /// <summary>
    /// Type initialization exception renderer that takes care of all properties of the exception.
    /// </summary>
    public sealed class TypeInitializationExceptionRenderer : ExceptionRenderer, IRenderer<TypeInitializationException>
    {
        /// <summary>
        /// The precedence of the type initialization exception renderer: 200.
        /// </summary>
        public override uint Precedence
        {
            // Precedence only ranks base-type fallbacks. An exact type match is chosen first
            // regardless of this value.
            get { return 200; }
        }

        /// <summary>
        /// Populates the extra fields from the base class with the extra field 
        /// <see cref="TypeInitializationException.TypeName"/>.
        /// </summary>
        /// <param name="ex">The exception to render.</param>
        /// <param name="exceptionFields">The dictionary to add the properties to.</param>
        protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
        {
            // Let the base class render the Inner properties, etc.
            base.PopulateExtraFields(ex, exceptionFields);

            // Cast directly to known type.
            var tex = (TypeInitializationException)ex;

            // The name of the type that could not be initialized.
            exceptionFields.Add("TypeName", tex.TypeName);
        }

        /// <summary>
        /// Renders the given type initialization exception to the given <see cref="IndentedTextWriter"/>.
        /// Delegates to the base implementation.
        /// </summary>
        /// <param name="ex">The exception to render.</param>
        /// <param name="writer">The writer to render the type initialization exception to.</param>
        public void Render(TypeInitializationException ex, IndentedTextWriter writer)
        {
            // The exact-typed Render is needed so that RendererInfo can bind it by reflection for
            // TypeInitializationException.
            base.Render(ex, writer);
        }
    }
}
