/*
 * Extension helpers classify exceptions as PPF or block corruption and tag them with PPF context
 * (store id, first page, page, frame, page type) in Exception.Data, and PPFFormatException carries
 * a format error reason, also kept in Data. Each Set method writes its key only when it is absent,
 * so a later call with another value never overwrites the first one. Each Set method returns the
 * same exception, so calls can be chained inside a throw expression.
 */
using System;
using Lannoto.Store.Foundation.Providers.Common.Helpers;

namespace Lannoto.Store.Foundation.PPF.Exceptions
{
    public static class Extensions
    {
        public const string KeyPpf = "PPF";
        public const string KeyFirstPage = "PPFFirstPage";
        public const string KeyPage = "PPFPage";
        public const string KeyFrame = "PPFFrame";
        public const string KeyPageType = "PPFPageType";

        /// <summary>
        /// A PPFFormatException or an EndOfStreamException counts as corruption; the frame and
        /// header reads in PpfMainStream raise EndOfStreamException when the file is shorter than
        /// expected.
        /// </summary>
        public static bool IndicatesPPFCorruption(this Exception ex) => ex is PPFFormatException || ex is System.IO.EndOfStreamException;

        /// <summary>
        /// Widens PPF corruption to exceptions whose category, per the shared block helpers, is the
        /// corruption category.
        /// </summary>
        public static bool IndicatesBlockCorruption(this Exception ex) => ex.IndicatesPPFCorruption() || ex.IndicatesCategory(Providers.Common.Blocks.BlockFormatErrorReason.CorruptionCategory);

        public static Exception SetPpf(this Exception ex, int ppfId)
        {
            if (!ex.Data.Contains(KeyPpf))
            {
                ex.Data[KeyPpf] = ppfId;
            }

            return ex;
        }

        public static Exception SetPpfFirstPage(this Exception ex, uint ppfPage)
        {
            if (!ex.Data.Contains(KeyFirstPage))
            {
                ex.Data[KeyFirstPage] = ppfPage;
            }

            return ex;
        }

        public static Exception SetPpfPage(this Exception ex, uint ppfPage)
        {
            if (!ex.Data.Contains(KeyPage))
            {
                ex.Data[KeyPage] = ppfPage;
            }

            return ex;
        }

        public static Exception SetPpfFrame(this Exception ex, uint ppfFrame)
        {
            if (!ex.Data.Contains(KeyFrame))
            {
                ex.Data[KeyFrame] = ppfFrame;
            }

            return ex;
        }

        internal static Exception SetPageType(this Exception ex, PageType pageType)
        {
            if (!ex.Data.Contains(KeyPageType))
            {
                ex.Data[KeyPageType] = pageType;
            }

            return ex;
        }
    }

    public class PPFFormatException : FormatException
    {
        private const string _reasonDataKey = "Reason";

        public PPFFormatErrorReason Reason => (PPFFormatErrorReason)this.Data[_reasonDataKey];

        public PPFFormatException(PPFFormatErrorReason reason, string message) : base(message)
        {
            this.Data[_reasonDataKey] = reason;
        }

        public PPFFormatException(PPFFormatErrorReason reason, string message, Exception innerException) : base(message, innerException)
        {
            this.Data[_reasonDataKey] = reason;
        }
    }
}
