/*
 * An exception renderer for TypeLoadException that adds the name of the failing type to the fields
 * the base renderer collects, with precedence 200.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;

namespace Lannoto.Common.Tracing.Formatters
{

    public sealed class TypeLoadExceptionRenderer : ExceptionRenderer, IRenderer<TypeLoadException>
    {

        public override uint Precedence
        {
            get
            {
                return 200;
            }
        }

        protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
        {
            base.PopulateExtraFields(ex, exceptionFields);

            // The direct cast throws InvalidCastException if any other exception type is passed
            // in.
            TypeLoadException typeLoadEx = (TypeLoadException)ex;

            exceptionFields.Add(nameof(TypeLoadException.TypeName), typeLoadEx.TypeName);
        }

        /// <summary>
        /// Meets IRenderer&lt;TypeLoadException&gt; by passing the exception to the base rendering.
        /// </summary>
        public void Render(TypeLoadException ex, IndentedTextWriter writer)
        {
            base.Render(ex, writer);
        }
    }

}
