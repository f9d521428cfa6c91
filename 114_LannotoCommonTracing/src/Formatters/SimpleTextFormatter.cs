namespace Lannoto.Common.Tracing.Formatters
{
    using Lannoto.Common.Tracing;
    using System;
    using System.CodeDom.Compiler;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Formats a trace item as one line laid out by a composite format string, followed by its
    /// detail and then its error, each rendered by the text renderer on the lines beneath it.
    /// The line format receives: {0} the time, {1} the managed thread id, {2} the message,
    /// {3} the level, {4} the simple class name of the caller and {5} the member name.
    /// </summary>
    public class SimpleTextFormatter : InstanceHolder, ITraceTextFormatter
    {
        private readonly string lineFormat;
        private readonly string errorHeader;
        private readonly string detailHeader;
        private readonly string indent;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleTextFormatter"/> class.
        /// </summary>
        /// <param name="lineFormat">The composite format of the first line of every item.</param>
        /// <param name="errorHeader">A line written above the rendered error, or null for none.</param>
        /// <param name="detailHeader">A line written above the rendered detail, or null for none.</param>
        /// <param name="indentSize">The number of spaces that every line beneath the first starts with.</param>
        public SimpleTextFormatter(string lineFormat, string errorHeader, string detailHeader, int indentSize)
        {
            this.lineFormat = lineFormat;
            this.errorHeader = errorHeader;
            this.detailHeader = detailHeader;
            this.indent = new string(' ', indentSize);
        }

        /// <summary>
        /// Returns the simple name of the class of the caller: a string is taken as it is, a
        /// Type gives its own name, null gives an empty string.
        /// </summary>
        private static string FormatCaller(object caller)
        {
            if (caller == null)
            {
                return String.Empty;
            }

            if (caller is String callerString)
            {
                return callerString;
            }

            Type type = caller as Type ?? caller.GetType();
            return type.Name;
        }

        /// <summary>
        /// Renders the object with the text renderer, without the new line at the end.
        /// </summary>
        private string Render(object value)
        {
            using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            using (var indentedTextWriter = new IndentedTextWriter(stringWriter, basicFormatter.TabString))
            {
                textRenderer.Render(value, indentedTextWriter);
                indentedTextWriter.Flush();
                var result = stringWriter.ToString();

                if (result.EndsWith(stringWriter.NewLine))
                    result = result.Substring(0, result.Length - stringWriter.NewLine.Length);

                return result;
            }
        }

        /// <summary>
        /// Appends the header, if any, and the rendered value, each line on its own indented line.
        /// Indenting every line here also indents the inner lines of multi-line strings such as
        /// stack traces.
        /// </summary>
        private void AppendBlock(StringBuilder text, string header, object value)
        {
            if (header != null)
            {
                text.AppendLine().Append(indent).Append(header);
            }

            foreach (var line in Render(value).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                text.AppendLine().Append(indent).Append(line);
            }
        }

        /// <summary>
        /// Formats a <see cref="TraceItem"/>, without the new line sequence at the end.
        /// </summary>
        /// <param name="item">The trace item to format.</param>
        /// <returns>The formatted text, one line unless the item has a detail or an error.</returns>
        public virtual string FormatItem(TraceItem item)
        {
            int threadId = (item.Thread ?? Thread.CurrentThread).ManagedThreadId;

            var text = new StringBuilder();
            text.AppendFormat(CultureInfo.InvariantCulture, lineFormat, item.Time, threadId, item.Message, item.Level, FormatCaller(item.Caller), item.MemberName);

            // The renderer is touched only for items that have something to render: building it
            // traces plain lines, which must not need the renderer in turn.
            if (item.Detail != null)
            {
                AppendBlock(text, detailHeader, item.Detail);
            }

            if (item.Error != null)
            {
                AppendBlock(text, errorHeader, item.Error);
            }

            return text.ToString();
        }

        /// <summary>
        /// Formats an arbitrary object with the text renderer; null gives the basic formatter's
        /// text for null.
        /// </summary>
        /// <param name="obj">The object to format.</param>
        /// <returns>The rendered text, without the new line at the end.</returns>
        public virtual string FormatObject(object obj)
        {
            return Render(obj);
        }
    }
}
