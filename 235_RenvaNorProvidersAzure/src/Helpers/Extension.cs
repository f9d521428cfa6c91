/*
 * Extension helpers for the Azure provider: container names derived from a realm selector, a
 * dictionary add that tolerates duplicates, error details read from storage exceptions, a
 * flattening walk over nested exceptions, and a log call that tolerates null.
 */
namespace RenvaNor.Providers.Azure.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Reflection;

    using RenvaNor.Contracts.CloudStorage.Data;
    using Lannoto.Contracts.Interfaces.Logging;

    using Microsoft.Azure.Storage;
    using Microsoft.Azure.Storage.Blob;

    public static class Extension
    {
        public static string ToVmContainerPrefix(this CloudRealmSelector realmSelector)
        {
            // The name is the prefix plus a base32 MD5 hash of the selector's string form, so
            // equal selectors always map to the same container.
            var containerName = $"vm-{Cryptography.CalculateMd5HashBase32(realmSelector.ToString())}";

            return containerName;
        }

        public static string ToDataContainerName(this CloudRealmSelector realmSelector)
        {
            var containerName = $"data-{Cryptography.CalculateMd5HashBase32(realmSelector.ToString())}";

            return containerName;
        }

        /// <summary>
        /// On a duplicate key the first value stays and the new one is only traced, where Add would
        /// throw.
        /// </summary>
        public static void SafeAdd(this Dictionary<string, string> dictionary, string key, string value)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
            }
            else
            {
                Trace.WriteLine("Key In Use: " + key);
            }
        }

        public static string GetErrorCode(this StorageException exception)
        {
            return exception?.RequestInformation?.ExtendedErrorInformation?.ErrorCode;
        }

        /// <summary>
        /// Missing request information casts to status 0.
        /// </summary>
        public static HttpStatusCode GetHttpStatusCode(this StorageException exception)
        {
            // don't use requestStatus. It is not providing values correctly the whole time.
            return (HttpStatusCode)(exception?.RequestInformation?.HttpStatusCode ?? 0);
        }

        /// <summary>
        /// Yields the exception itself first, then walks depth first: for an AggregateException
        /// every entry of InnerExceptions, otherwise the single InnerException chain; a null input
        /// yields nothing.
        /// </summary>
        public static IEnumerable<Exception> All(this Exception ex)
        {
            if (ex != null)
            {
                yield return ex;
                if (ex is AggregateException aggregateEx)
                {
                    foreach (var innerEx in aggregateEx.InnerExceptions)
                    {
                        foreach (var ex2 in All(innerEx))
                        {
                            yield return ex2;
                        }
                    }
                }
                else
                {
                    foreach (var ex2 in All(ex.InnerException))
                    {
                        yield return ex2;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when logProvider is null, and passes no calling object.
        /// </summary>
        internal static void Log(this ILogProvider logProvider, MethodBase methodBase, string message)
        {
            logProvider?.Trace(null, methodBase, message);
        }
    }
}
