/*
 * Treats an exception as block corruption when it is a PPF format error, an unexpected end of
 * stream, or a block format error the shared helper recognizes.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Foundation.Providers.Common.Helpers;

namespace Lannoto.Store.Foundation.Providers.Helpers
{
    internal static class ExceptionHelpers
    {
        internal static bool IndicatesBlockCorruption(this Exception ex)
        {
            return ex is PPFFormatException ||
                   ex is System.IO.EndOfStreamException ||
                   BlockFormatExceptionHelpers.IndicatesBlockFormatError(ex);
        }
    }
}
