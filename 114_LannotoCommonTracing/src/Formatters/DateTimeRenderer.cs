/*
 * Writes DateTime and DateTimeOffset values as one invariant ISO-8601 line each, using the basic
 * formatter. One instance serves both rendered types through its two Render overloads.
 */
namespace Lannoto.Common.Tracing.Formatters
{
    using System;
    using System.CodeDom.Compiler;

    public sealed class DateTimeRenderer : InstanceHolder, IRenderer<DateTime>, IRenderer<DateTimeOffset>
    {
        public uint Precedence
        {
            get { return 600; }
        }

        public void Render(DateTime value, IndentedTextWriter writer)
        {
            string basic = basicFormatter.Format(value);
            writer.WriteLine(basic);
        }

        public void Render(DateTimeOffset value, IndentedTextWriter writer)
        {
            string basic = basicFormatter.Format(value);
            writer.WriteLine(basic);
        }
    }
}
