/*
 * Copies every collected diagnostic key/value pair into Exception.Data, replacing any existing
 * entry with the same key.
 */
using System;
using System.Collections.Generic;

namespace RenvaNor.Providers.Azure.Helpers
{
    public static class ExceptionUtilities
    {
        public static void PopulateExceptionData(this Exception ex, Dictionary<string, string> dictionary)
        {
            foreach (var kvp in dictionary)
            {
                ex.Data[kvp.Key] = kvp.Value; 
            }
        }
    }
}
