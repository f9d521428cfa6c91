/*
 * Groups session types into categories. RealmManagement counts both as a realm management and a
 * start-from-scratch session, while each other type named here falls into one category.
 */
namespace Lannoto.Store.Contracts
{
    public static class SessionTypeExtensions
    {
        public static bool IsEntitySession(this SessionType sessionType)
        {
            // Any type not listed returns false.
            return sessionType == SessionType.Backup ||
                   sessionType == SessionType.Restore ||
                   sessionType == SessionType.DeleteEntity;
        }

        public static bool IsRealmManagementSession(this SessionType sessionType)
        {
            return sessionType == SessionType.RealmManagement ||
                   sessionType == SessionType.Maintenance;
        }

        public static bool IsStartFromScratchSession(this SessionType sessionType)
        {
            return sessionType == SessionType.RealmManagement ||
                   sessionType == SessionType.BackupLocationManagement;
        }
    }
}
