/*
 * Renders values of type T to an indented writer and exposes a numeric precedence.
 */
using System.CodeDom.Compiler;

namespace Lannoto.Common.Tracing.Formatters
{
    public interface IRenderer<T>
    {
        void Render(T value, IndentedTextWriter writer);
        uint Precedence { get; }
    }
}
