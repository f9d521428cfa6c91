/*
 * Declares storing, fetching, updating and invalidating a UserSessionState, with lookup and
 * invalidation keyed by a user id string.
 */
using Lannoto.EndPointBackup.Contracts.Data.Session;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.Session
{
    public interface ISessionProvider
    {
        void SetSession(UserSessionState session);

        UserSessionState GetSession(string userId);

        void UpdateSession(UserSessionState session);

        void Invalidate(string userId);
    }
}
