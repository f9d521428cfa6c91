/*
 * Copies each key/value pair of a string dictionary into an exception's Data, overwriting any
 * entry that has the same key.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    public static class ExceptionUtilities
    {
        public static void PopulateExceptionData(Exception ex, Dictionary<string, string> dictionary)
        {
            foreach (var kvp in dictionary)
            {
                ex.Data[kvp.Key] = kvp.Value;
            }
        }
    }
}
