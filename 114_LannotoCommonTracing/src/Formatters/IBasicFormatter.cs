using System;
using System.Collections.Generic;

namespace Lannoto.Common.Tracing.Formatters
{

    /// <summary>
    /// Provided basic formatting functions used by the trace text formatter and renderers.
    /// </summary>
    public interface IBasicFormatter
    {
        /// <summary>
        /// Text used for null values and for indentation when formatting.
        /// </summary>
        string NullString { get; }
        string TabString { get; }

        string Format(DateTime value);
        string Format(DateTimeOffset value);
        /// <summary>
        /// Formats a byte sequence as text.
        /// </summary>
        string Format(IList<byte> data);
    }

}
