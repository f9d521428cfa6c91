/*
 * Contract for objects that write their own text to an indented writer.
 */
using System.CodeDom.Compiler;

namespace Lannoto.Common.Tracing.Formatters
{

    public interface IRenderable
    {
        void RenderTo(IndentedTextWriter writer);
    }

}
