/*
 * Keeps user sessions in a dictionary keyed by user id and persists it to a file through the
 * cryptography provider. The constructor loads the file, and each call that changes the dictionary
 * writes it back after first dropping entries whose token has expired. The dictionary is static,
 * so all instances share it, and each new instance replaces it with what its own file holds.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Session;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Lannoto.PhysicalBackup.Session
{
    public class SessionProvider : ISessionProvider
    {
        private static Dictionary<string, UserSessionState> sessions;
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly String sessionFile;

        public SessionProvider(ICryptographyProvider cryptographyProvider, String sessionFile)
        {
            this.cryptographyProvider = cryptographyProvider;
            this.sessionFile = sessionFile;
            Load();
        }

        public UserSessionState GetSession(string userId)
        {
            if (sessions.ContainsKey(userId))
            {
                return sessions[userId];
            }

            return null;
        }

        public void Invalidate(string userId)
        {
            if (sessions.ContainsKey(userId))
            {
                sessions.Remove(userId);
                Save();
            }
        }

        public void SetSession(UserSessionState session)
        {
            // Dictionary.Add throws if this user id already has a session; UpdateSession is the
            // way to replace one.
            sessions.Add(session.UserId, session);
            Save();
        }

        public void UpdateSession(UserSessionState session)
        {
            // Unknown user ids are ignored, so this never creates a session.
            if (sessions.ContainsKey(session.UserId))
            {
                sessions[session.UserId] = session;
                Save();
            }
        }

        private void Load()
        {
            try
            {
                sessions =
                    cryptographyProvider.ReadAndUnProtect<Dictionary<string, UserSessionState>>(sessionFile);
                if (sessions == null)
                {
                    sessions = new Dictionary<string, UserSessionState>();
                }
            }
            catch (Exception)
            {
                // Any read or decrypt failure discards the stored sessions: start empty and delete
                // the file so the next Save writes a fresh one.
                sessions = new Dictionary<string, UserSessionState>();
                File.Delete(sessionFile);
            }
        }

        private void Save()
        {
            try
            {
                // Expiry is checked only here, so GetSession can return an expired session until
                // some change triggers a save.
                var sessionsWithExpiredTokens = sessions
                    .Where(w => w.Value.Token.Expires < DateTime.UtcNow)
                    .Select(s => s.Key).ToList();

                // Keys are collected first because removing from a dictionary while enumerating it
                // throws.
                foreach (var expiredSession in sessionsWithExpiredTokens)
                {
                    sessions.Remove(expiredSession);
                }
                // Exceptions here are swallowed, so memory keeps the change even if the file is
                // not updated.
                cryptographyProvider.SaveAndProtect(sessionFile, sessions);
            }
            catch
            {
            }
        }
    }
}
