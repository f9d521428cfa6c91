/*
 * Abstract base for labelled performance indicators: the label is fixed at construction and each
 * subclass renders itself to an indented text writer.
 */
using System.CodeDom.Compiler;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.Deduplication.Utils
{
    public abstract class KeyPerformanceIndicator : IRenderable
    {
        public string KpiLabel { get; }

        protected KeyPerformanceIndicator(string label)
        {
            KpiLabel = label;
        }

        public abstract void RenderTo(IndentedTextWriter writer);
    }
}
