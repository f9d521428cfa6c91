/*
 * Exception type that tube stages use to wrap failures.
 */
using System;
using Lannoto.Base.Errors;

namespace Lannoto.Providers.Deduplication.Errors {
    public class TubeException : WrappedException {
        public TubeException(Exception innerException)
            : base(innerException) {
        }

        /// <summary>
        /// Returns null for null and an existing WrappedException unchanged, so errors are not
        /// wrapped twice; anything else gets a new TubeException.
        /// </summary>
        public static WrappedException Wrap(Exception ex) {
            if (ex == null) {
                return (WrappedException) null;
            }
            else {
                if (ex is WrappedException wrappedException) {
                    return wrappedException;
                }
                else {
                    return (WrappedException) new TubeException(ex);
                }
            }
        }
    }
}
