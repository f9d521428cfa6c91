namespace Lannoto.Common.Tracing.Formatters
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;

    /// <summary>
    /// Exception renderer that takes care of the properties every exception has: its type as
    /// Error, its message as Description, its data, stack trace and inner exception. Derived
    /// renderers add the fields of their own exception type in <see cref="PopulateExtraFields"/>.
    /// </summary>
    public class ExceptionRenderer : InstanceHolder, IRenderer<Exception>
    {
        /// <summary>
        /// The precedence of the plain exception renderer: 100.
        /// </summary>
        public virtual uint Precedence
        {
            get { return 100; }
        }

        /// <summary>
        /// Adds the fields of the given exception to the dictionary that is rendered.
        /// </summary>
        /// <param name="ex">The exception to render.</param>
        /// <param name="exceptionFields">The dictionary to add the properties to.</param>
        protected virtual void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
        {
            exceptionFields.Add("Error", ex.GetType().FullName);
            exceptionFields.Add("Description", ex.Message);

            if (ex.Data.Count > 0)
            {
                exceptionFields.Add("Data", ex.Data);
            }

            exceptionFields.Add("StackTrace", ex.StackTrace);

            if (ex.InnerException != null)
            {
                exceptionFields.Add("InnerException", ex.InnerException);
            }
        }

        /// <summary>
        /// Renders the given exception's fields to the given <see cref="IndentedTextWriter"/>.
        /// </summary>
        /// <param name="ex">The exception to render.</param>
        /// <param name="writer">The writer to render the exception to.</param>
        public void Render(Exception ex, IndentedTextWriter writer)
        {
            var exceptionFields = new Dictionary<string, object>();
            PopulateExtraFields(ex, exceptionFields);
            textRenderer.Render(exceptionFields, writer);
        }
    }
}
