/*
 * Renders a byte list as one hex line through the leased basic formatter. Precedence 500 ranks it
 * among renderers matching by base type.
 */
namespace Lannoto.Common.Tracing.Formatters
{
    using System.CodeDom.Compiler;
    using System.Collections.Generic;

    public sealed class ByteListRenderer : InstanceHolder, IRenderer<IList<byte>>
    {
        public uint Precedence
        {
            get { return 500; }
        }

        public void Render(IList<byte> value, IndentedTextWriter writer)
        {
            string basic = basicFormatter.Format(value);
            writer.WriteLine(basic);
        }
    }
}
