/*
 * Renders any object as text to an indented writer.
 */
using System.CodeDom.Compiler;

namespace Lannoto.Common.Tracing.Formatters
{

    public interface ITextRenderer
    {
        void Render(object detail, IndentedTextWriter writer);
    }

}
