/*
 * Renders trace output to text and checks what error and warning entries contain. The rendered
 * text must include the exception's type, its message, and its inner exception. A
 * TypeLoadException adds a TypeName field.
 */
using System;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Xunit;

namespace Common.Tests
{
    public class TracingTests
    {
        /// <summary>
        /// Creates an unregistered source with a unique name and subscribes a writer observer left
        /// open, so the text can still be read after the subscription ends. ScopedTraceSource makes
        /// that source the one Tracer writes to inside `trace`. The usings unwind in reverse order
        /// before the text is returned.
        /// </summary>
        private static string Capture(Action trace)
        {
            var output = new StringWriter();
            using (var source = new TraceSource("TracingTests" + Guid.NewGuid(), register: false))
            using (source.TraceItems.Subscribe(new TextWriterObserver(output, leaveOpen: true)))
            using (new ScopedTraceSource(source))
            {
                trace();
            }
            return output.ToString();
        }

        [Fact]
        public void ErrorRendersTheExceptionWithItsInnerException()
        {
            string text = Capture(() => Tracer.Error("copy failed", new InvalidOperationException("boom", new ArgumentException("inner cause")), this));

            Assert.Contains("copy failed", text);
            Assert.Contains("System.InvalidOperationException", text);
            Assert.Contains("boom", text);
            Assert.Contains("InnerException", text);
            Assert.Contains("System.ArgumentException", text);
            Assert.Contains("inner cause", text);
            // The rendered text must not fall back to a dictionary's type name, as would happen if
            // a collection, such as the exception's Data, were printed with plain ToString.
            Assert.DoesNotContain("System.Collections.Generic.Dictionary", text);
        }

        [Fact]
        public void TypeLoadExceptionRendererAddsTheTypeName()
        {
            string text = Capture(() => Tracer.Warn("load", new TypeLoadException("no such type"), this));

            Assert.Contains("TypeName", text);
            Assert.Contains("no such type", text);
        }
    }
}
