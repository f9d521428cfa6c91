/*
 * Keeps one authentication token per job id in memory so callers can register it, check a
 * presented token against it, and remove it. The constructor schedules a purge through
 * IPeriodically that runs every 3 hours and drops tokens added more than 30 days earlier. Dispose
 * stops that schedule and logs a warning listing any tokens still held. All token state lives in
 * one concurrent dictionary, shared by the request methods and the purge callback.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Kernel;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server.Admin
{
    public class AuthManager : IAuthenticator, IAuthTokenManager, IDisposable
    {
        public AuthManager(IPeriodically periodically)
        {
            _periodically             = periodically;
            // Dispose uses the returned id to stop the purge, and treats 0 as "nothing scheduled".
            _periodicPurgeActionId    = periodically.CallPeriodically(PurgeStaleTokens,
                                                                      _checkForPurgePeriod,
                                                                      $"{GetType().Name} purge stale tokens");
        }

        private static readonly TimeSpan     _purgeTokensAfter       = TimeSpan.FromDays(30);
        private static readonly TimeSpan     _checkForPurgePeriod    = TimeSpan.FromHours(3);
        private readonly        IPeriodically _periodically;
        private                 long         _periodicPurgeActionId;
        /// <summary>
        /// Keyed by job id, so each job holds at most one token at a time.
        /// </summary>
        private readonly        ConcurrentDictionary<Guid, AuthToken> _tokens = new ConcurrentDictionary<Guid, AuthToken>();

        private sealed class AuthToken
        {
            public AuthToken(string token, DateTime timestamp)
            {
                Token     = token;
                Timestamp = timestamp;
            }

            public readonly string   Token;
            public readonly DateTime Timestamp;
        }

        public void AddToken(ServiceAuthDetails authDetails)
        {
            if (string.IsNullOrEmpty(authDetails.AuthToken))
            {
                throw new ArgumentException("Authentication token cannot be null or empty", nameof(authDetails));
            }

            // TryAdd refuses an existing job id, so a second token for the same job throws instead
            // of replacing the first. The UTC timestamp is what the purge measures age from.
            var stored = _tokens.TryAdd(authDetails.JobId, new AuthToken(authDetails.AuthToken, DateTime.UtcNow));
            if (!stored)
            {
                throw new InvalidOperationException("Authentication token already added");
            }
        }

        public void RemoveToken(ServiceAuthDetails authDetails)
        {
            if (!_tokens.TryRemove(authDetails.JobId, out _))
            {
                throw new InvalidOperationException("Authentication token not found");
            }
        }

        public void Authenticate(ServiceAuthDetails authDetails)
        {
            // An unknown job and a wrong token fail with the same exception. The comparison is
            // ordinal, so case matters. Token age is not checked, so a token stays valid until it
            // is removed or purged.
            if (!_tokens.TryGetValue(authDetails.JobId, out var foundToken) ||
                !string.Equals(authDetails.AuthToken, foundToken.Token, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Invalid authentication token");
            }
        }

        private void PurgeStaleTokens()
        {
            try
            {
                ulong numPurged        = 0;
                // Example: a purge at day 40 gives a cutoff of day 10, so a token added on day 10
                // or earlier is removed.
                var cutoff = DateTime.UtcNow - _purgeTokensAfter;
                foreach (var pair in _tokens)
                {
                    if (pair.Value.Timestamp <= cutoff)
                    {
                        // The dictionary can be enumerated while it changes. A concurrent
                        // RemoveToken can take the entry first, and then TryRemove returns false.
                        if (_tokens.TryRemove(pair.Key, out _))
                        {
                            numPurged++;
                        }
                        else
                        {
                            Tracer.Warn("Error while purging stale authentication token. It was already purged", this);
                        }
                    }
                }

                Tracer.Info($"Purged authentication tokens: {numPurged,15}", this);
            }
            catch (Exception e)
            {
                Tracer.Warn("Error while purging stale authentication tokens", e, this);
            }
        }

        public void Dispose()
        {
            // Setting the id back to 0 makes a second Dispose do nothing, so the active-token
            // report is logged at most once.
            if (_periodicPurgeActionId != 0)
            {
                _periodically.StopCalling(_periodicPurgeActionId);
                _periodicPurgeActionId = 0;

                var stillActiveTokens = _tokens.Select(x => $"Job {x.Key} added on {x.Value.Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}")
                                               .ToList();
                if (stillActiveTokens.Any())
                {
                    Tracer.Warn($"{stillActiveTokens.Count} authentication tokens were active", stillActiveTokens, this);
                }
            }
        }
    }
}
