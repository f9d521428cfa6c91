/*
 * Tags exceptions with a BlockFormatErrorReason stored in Data under a fixed key, reads it back,
 * and scans exceptions for a reason or a reason category. The first reason set on an exception is
 * kept. Both checks look through the sequence returned by All().
 */
using System;
using System.Linq;
using Lannoto.Common.Error;
using Lannoto.Store.Foundation.Providers.Common.Blocks;

namespace Lannoto.Store.Foundation.Providers.Common.Helpers
{
    public static class BlockFormatExceptionHelpers
    {
        /// <summary>
        /// The setter and getter share this key, and the string is used exactly as written.
        /// </summary>
        private const string _blockFormatErrorKey = "BlockFormartErrorReason";

        /// <summary>
        /// True when this exception or any exception returned by All() carries a block format
        /// error reason.
        /// </summary>
        public static bool IndicatesBlockFormatError(this Exception ex)
        {
            return ex.All().Any(exc => exc.GetBlockFormatErrorReason() != null);
        }

        /// <summary>
        /// For example, an exception with no reason gives null, and null masked and compared never
        /// equals the category, so it never matches. The category passed in must already lie within
        /// CategoryMask, or no reason can match it.
        /// </summary>
        public static bool IndicatesCategory(
            this Exception ex, BlockFormatErrorReason category)
        {
            return
                ex
                    .All()
                    .Select(
                        exc => exc.GetBlockFormatErrorReason())
                    .Any(
                        reason => (reason & BlockFormatErrorReason.CategoryMask) == category);
        }

        public static Exception AddBlockFormatErrorReasonIfNotExists(
            this Exception ex, BlockFormatErrorReason reason)
        {
            // An existing reason is never overwritten, so the first one set stays.
            if (!(ex.Data.Contains(_blockFormatErrorKey)))
            {
                ex.Data[_blockFormatErrorKey] = reason;
            }
            return ex;
        }

        public static BlockFormatErrorReason? GetBlockFormatErrorReason(this Exception ex)
        {
            if (!(ex.Data.Contains(_blockFormatErrorKey)))
            {
                return null;
            }
            else
            {
                // The stored value must be a BlockFormatErrorReason for this unboxing cast to
                // succeed.
                return(BlockFormatErrorReason)ex.Data[_blockFormatErrorKey];
            }
        }
    }
}
