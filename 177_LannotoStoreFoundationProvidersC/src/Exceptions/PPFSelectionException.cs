/*
 * Store foundation exception for PPF selection failures. The key, inner exception and parameters
 * go to the base, and Reason records why selection failed.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Common.Exceptions
{
    public class PPFSelectionException : StoreFoundationException
    {
        public readonly PPFSelectionErrorReason Reason;

        public PPFSelectionException(string key, Exception innerException, PPFSelectionErrorReason reason,
            params string[] parameters) : base(key, innerException, parameters)
        {
            Reason = reason;
        }
    }
}
