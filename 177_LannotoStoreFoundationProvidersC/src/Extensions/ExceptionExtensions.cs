/*
 * Records a file path in an exception's Data dictionary under a fixed key and returns the same
 * exception, so the call can be chained inside a throw.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Common.Extensions
{
    public static class ExceptionExtensions
    {
        private const string KeyFilePath = "FilePath";

        public static Exception SetFilePath(this Exception ex, string path)
        {
            // A path that is already present is kept, so the first call to tag the exception wins
            // and later calls leave it alone.
            if (!ex.Data.Contains(KeyFilePath))
            {
                ex.Data[KeyFilePath] = path;
            }
            return ex;
        }
    }
}
