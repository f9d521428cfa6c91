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
    /// Formats the trace item using the given delimiters. All parts except for the detail
    /// are preceded by delimiters.
    /// </summary>
    public class SeparatedValueFormatter : InstanceHolder, ITraceTextFormatter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SeparatedValueFormatter"/> class
        /// using the <see cref="DefaultDelimiter"/> by default.
        /// </summary>
        /// <param name="delimiter">The delimiter to use.</param>
        /// <param name="initialDelimiter">The delimiter to place at the start of the line.</param>
        /// <param name="finalDelimiter">the delimiter to place at the end of the line.</param>
        public SeparatedValueFormatter(char delimiter = DefaultDelimiter, char? initialDelimiter = DefaultDelimiter, char? finalDelimiter = DefaultDelimiter)
        {
            // A null initial or final delimiter leaves that end of the line without a delimiter.
            this.InitialDelimiter = initialDelimiter;
            this.Delimiter = delimiter;
            this.FinalDelimiter = finalDelimiter;
        }

        /// <summary>
        /// The default delimiter: '¶'.
        /// </summary>
        public const char DefaultDelimiter = '¶';

        /// <summary>
        /// The initial delimiter.
        /// </summary>
        public readonly char? InitialDelimiter;

        /// <summary>
        /// The delimiter.
        /// </summary>
        public readonly char Delimiter;

        /// <summary>
        /// The final delimiter.
        /// </summary>
        public readonly char? FinalDelimiter;

        /// <summary>
        /// Format the trace item's time with this format: "{0:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fK}".
        /// </summary>
        public const string DateFormat = "{0:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fK}";

        /// <summary>
        /// Returns the simple name of the class of the caller.
        /// </summary>
        /// <param name="caller">An object or class Type or any other type of caller information.</param>
        /// <returns>The simple name of the caller.</returns>
        protected virtual string FormatCaller(object caller)
        {

            // Handle no specified caller gracefully.
            if (caller == null)
            {
                // A missing caller gives an empty field, which keeps the column count unchanged.
                return String.Empty;
            }

            // If it's already a string just use that.
            if (caller is String callerString)
            {
                return callerString;
            }

            // Otherwise use the type of whatever object/type we've got.
            Type type = caller as Type ?? caller.GetType();

            // And use only the simple type name.
            return type.Name;
        }

        /// <summary>
        /// Formats an object by rendering it using the text renderer and return its
        /// textual representation (no new line at the end). Or, in case the detail is null, 
        /// returns a string representation for null (as specified by the caller).
        /// </summary>
        /// <param name="detail">The detail to render.</param>
        /// <param name="nullString">The textual representation for null.</param>
        /// <returns>The rendered string.</returns>
        protected virtual string FormatUsingRenderer(object detail, string nullString = null)
        {
            // Handle the null detail using the nullString provider
            //  or with an empty string if none was provided.
            if (detail == null) return nullString ?? String.Empty;
            
            using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            using (var indentedTextWriter = new IndentedTextWriter(stringWriter, basicFormatter.TabString))
            {
                textRenderer.Render(detail, indentedTextWriter);
                // Flushing before reading the StringWriter ensures everything written through the
                // indenting writer is in the result.
                indentedTextWriter.Flush();
                // Only one trailing newline is stripped. Multi-line details keep their inner
                // newlines, so a single record can span several physical lines.
                var result = stringWriter.ToString();

                // Strip trailing new line
                if (result.EndsWith(stringWriter.NewLine))
                    result = result.Substring(0, result.Length - stringWriter.NewLine.Length);

                return result;
            }
        }

        /// <summary>
        /// Formats a detail by rendering it using the text renderer and return its
        /// textual representation (no new line at the end). Or, in case the detail is null, 
        /// returns an empty string.
        /// 
        /// The default implementation just calls <see cref="FormatUsingRenderer"/>, but 
        /// derived types may override; e.g. to give a different representation of the 
        /// detail, such as JSON, or by defaulting to just the details' type if there
        /// are no details.
        /// </summary>
        /// <param name="detail">The detail to render.</param>
        /// <returns>The rendered string.</returns>
        protected virtual string FormatDetail(object detail)
        {
            // Handle null detail with empty string, use null 
            // string for other nulls by default
            return FormatUsingRenderer(detail);
        }

        /// <summary>
        /// Formats the given error by rendering it using the text renderer. Or, in case
        /// the error is null, returns an empty string.
        /// </summary>
        /// <param name="detail">An object exception or error from the trace item.</param>
        /// <returns>The rendered error.</returns>
        protected virtual string FormatError(object detail)
        {
            // Handle null error with empty string, use null 
            // string for other nulls by default
            return FormatUsingRenderer(detail);
        }

        /// <summary>
        /// Formats a <see cref="TraceItem"/>, without the new line sequence at the end.
        /// </summary>
        /// <param name="item">The trace item to format.</param>
        /// <returns>The formatted string, sans the line break at the end.</returns>
        public virtual string FormatItem(TraceItem item)
        {
            // A null Thread falls back to the formatting thread, which can differ from the thread
            // that traced.
            int threadId = (item.Thread ?? Thread.CurrentThread).ManagedThreadId;

            // The time uses a single fractional-second digit ('f'), unlike the seven digits of
            // BasicFormatter.
            StringBuilder formattedItem = new StringBuilder();

            // Create the SeparatedValueFormatted string by appending each of the items
            //  in order, and by using the given delimiter.

            if (this.InitialDelimiter.HasValue)
                formattedItem.Append(this.InitialDelimiter.Value);

            // Use culture-independent representation of the time.
            formattedItem.AppendFormat(CultureInfo.InvariantCulture, DateFormat, item.Time);

            // The field order is fixed: time, level, thread, caller, member, message, detail,
            // error. That is eight fields joined by seven delimiters, plus the optional ends.
            // Values are appended as they are, even if they contain the delimiter.
            formattedItem.Append(this.Delimiter);
            formattedItem.Append(item.Level);
            formattedItem.Append(this.Delimiter);
            formattedItem.Append(threadId.ToString(CultureInfo.InvariantCulture));
            formattedItem.Append(this.Delimiter);
            formattedItem.Append(this.FormatCaller(item.Caller));
            formattedItem.Append(this.Delimiter);
            formattedItem.Append(item.MemberName);
            formattedItem.Append(this.Delimiter);
            formattedItem.Append(item.Message);
            formattedItem.Append(this.Delimiter);
            formattedItem.Append(this.FormatDetail(item.Detail));
            formattedItem.Append(this.Delimiter);
            formattedItem.Append(this.FormatError(item.Error));

            if (this.FinalDelimiter.HasValue)
                formattedItem.Append(this.FinalDelimiter.Value);

            return formattedItem.ToString();
        }

        /// <summary>
        /// Formats an arbitrary object.
        /// </summary>
        /// <param name="detail">The object to format.</param>
        /// <returns>The default format for an arbitrary object.</returns>
        public virtual string FormatObject(object detail)
        {
            // Format null details using the basic formatter's string for null.
            return FormatUsingRenderer(detail, basicFormatter.NullString);
        }
    }
}
