/*
 * Keeps live terms in a concurrent dictionary keyed by random 64-bit tokens. StartTerm registers a
 * new TermInfo and returns its key, and lookups refresh the term's access time. EndTerm, the
 * periodic purge and Dispose remove or abandon terms and dispose their data when it is
 * IDisposable. Dispose swaps the dictionary for null, so members that use it afterwards find it
 * null.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Services.Contracts;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Services.Server.Terms
{
    public sealed class TermManager<T> : IDisposable
    {
        /// <summary>
        /// Term data that is not IDisposable is left untouched.
        /// </summary>
        private static void TryDispose(T termData)
        {
            (termData as IDisposable)?.Dispose();
        }

        public TermKey StartTerm(Guid operationId, Guid jobId, T termData, out TermInfo<T> termInfo)
        {
            termInfo = new TermInfo<T>(operationId, jobId, termData);
            ulong token;
            // TryAdd fails only when the token is already taken, so a colliding random token
            // simply triggers a new draw.
            do
            {
                token = CryptoUtils.GenerateNewUInt64Token();
            } while (!ongoingTerms.TryAdd(token, termInfo));
            // The token is stored on the info only after insertion succeeds; the info is new, so
            // its set-once rule holds.
            termInfo.TermToken = token;
            return termInfo.TermKey;
        }

        public bool EndTerm(ulong token)
        {
            // Removal and disposal happen once per token; a second EndTerm for the same token
            // returns false.
            if (ongoingTerms.TryRemove(token, out var termInfo))
            {
                TryDispose(termInfo.TermData);
                return true;
            }

            return false;
        }

        public bool TryGetTermInfo(ulong token, out TermInfo<T> termInfo)
        {
            if (ongoingTerms.TryGetValue(token, out termInfo))
            {
                termInfo.SignalAccessed();
                return true;
            }

            return false;
        }

        public TermInfo<T> GetTermInfo(ulong token)
        {
            // Unlike TryGetTermInfo, the indexer throws KeyNotFoundException for an unknown token.
            var info = ongoingTerms[token];
            info.SignalAccessed();
            return info;
        }

        public int ActiveTermCount => ongoingTerms.Count;

        public void PurgeInactiveTerms(TimeSpan inactivityPeriod)
        {
            try
            {
                // ToArray takes a snapshot, so the loop does not enumerate the live dictionary
                // while removing from it.
                var inactiveInfosByToken = ongoingTerms
                    .Where((kvp) => kvp.Value.InactiveTime >= inactivityPeriod)
                    .ToArray();

                Tracer.Verbose($"Found {inactiveInfosByToken.Length} inactive terms out of {ongoingTerms.Count()}");
                ulong cleaned = 0;
                foreach (var pair in inactiveInfosByToken)
                {
                    // Rechecked because an access or heartbeat may have arrived after the
                    // snapshot, which saves the term. For example, with a 2-hour timeout, a term
                    // accessed just now is kept.
                    if (pair.Value.InactiveTime >= inactivityPeriod)
                    {
                        // TryRemove fails if EndTerm removed the term concurrently; in that case
                        // it is neither disposed again nor counted.
                        if (ongoingTerms.TryRemove(pair.Key, out var termInfo))
                        {
                            Tracer.Trace("Cleaning up inactive term", pair.Value);
                            TryDispose(pair.Value.TermData);
                            cleaned++;
                        }
                    }
                }
                if (cleaned > 0)
                {
                    Tracer.Verbose($"Cleaned up {cleaned} inactive terms");
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed cleaning up inactive terms", ex);
            }
        }

        public void Dispose()
        {
            // Only the first Dispose gets the dictionary; later calls see null and return.
            var terms = Interlocked.Exchange(ref ongoingTerms, null);
            if (terms != null)
            {
                if (terms.Any())
                {
                    Tracer.Info($"Cleaning up {terms.Count} terms that are still active");
                    foreach (var termInfo in terms)
                    {
                        // Data is disposed without removing entries, since the whole dictionary is
                        // dropped.
                        TryDispose(termInfo.Value.TermData);
                    }
                    Tracer.Info("Cleaned up");
                }
            }
        }

        ConcurrentDictionary<ulong, TermInfo<T>> ongoingTerms = new ConcurrentDictionary<ulong, TermInfo<T>>();
    }
}
