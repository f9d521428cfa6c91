/*
 * Keeps per-user session state in a dictionary keyed by user id, backed by a protected file read
 * and written through the cryptography provider. The constructor loads the file, and each change
 * is saved at once. Every save first drops sessions whose token has expired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Lannoto.EndPointBackup.Contracts.Data.Session;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;

namespace Lannoto.EndPointBackup.Session
{
   public class SessionProvider : ISessionProvider
   {
      private readonly ICryptographyProvider cryptographyProvider;
      private readonly string sessionFile;

      /// <summary>
      /// Static, so all instances share one dictionary, and each new instance reloads it from its
      /// own file.
      /// </summary>
      private static Dictionary<string, UserSessionState> sessions;
      public SessionProvider(ICryptographyProvider cryptographyProvider, string sessionFile)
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

      /// <summary>
      /// Add throws if the user already has a session; UpdateSession is the way to replace one.
      /// </summary>
      public void SetSession(UserSessionState session)
      {
         sessions.Add(session.UserId, session);
         Save();
      }

      /// <summary>
      /// Does nothing when the user has no session yet.
      /// </summary>
      public void UpdateSession(UserSessionState session)
      {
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
            sessions = cryptographyProvider.ReadAndUnProtect<Dictionary<string, UserSessionState>>(sessionFile);
            if (sessions == null)
            {
               sessions = new Dictionary<string, UserSessionState>();
            }
         }
         catch (Exception)
         {
            // If the read fails, any dictionary already in memory is kept, otherwise it starts
            // empty. The unreadable file is then deleted.
            if (sessions == null)
            {
               sessions = new Dictionary<string, UserSessionState>();
            }
            File.Delete(sessionFile);
         }
      }

      private void Save()
      {
         try
         {
            // Expired entries are only removed here, so GetSession can return an expired session
            // until the next save.
            var remove = sessions.Where(w => w.Value.Token.Expires < DateTime.UtcNow).Select(s => s.Key).ToList();

            foreach (var r in remove)
            {
               sessions.Remove(r);
            }
            // Any failure while pruning or writing is caught and ignored, so memory and file can
            // then differ.
            cryptographyProvider.SaveAndProtect(sessionFile, sessions);
         }
         catch (Exception) { }
      }
   }
}
