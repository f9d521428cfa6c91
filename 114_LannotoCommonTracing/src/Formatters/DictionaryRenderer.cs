namespace Lannoto.Common.Tracing.Formatters
{
    using System.CodeDom.Compiler;
    using System.Collections;

    /// <summary>
    /// Renders a dictionary as one "key:" line per entry, with the value rendered indented below it.
    /// </summary>
    public sealed class DictionaryRenderer : InstanceHolder, IRenderer<IDictionary>
    {
        public uint Precedence
        {
            get { return 300; }
        }

        public void Render(IDictionary value, IndentedTextWriter writer)
        {
            foreach (DictionaryEntry entry in value)
            {
                writer.WriteLine(entry.Key + ":");
                writer.Indent++;
                textRenderer.Render(entry.Value, writer);
                writer.Indent--;
            }
        }
    }
}
