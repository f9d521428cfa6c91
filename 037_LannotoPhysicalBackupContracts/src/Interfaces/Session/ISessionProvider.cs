/*
 * Contract for storing, fetching, updating and invalidating user session state; fetching and
 * invalidation go by user id.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Session;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces.Session
{
    public interface ISessionProvider
    {
        void SetSession(UserSessionState session);

        UserSessionState GetSession(string userId);

        void UpdateSession(UserSessionState session);

        void Invalidate(string userId);
    }
}
