/*
 * Repository contract for notification settings and the notification servers attached to them. The
 * single-item create returns the new string id and the single-item update returns an int, while
 * the batch create, update and delete overloads return a bool. Servers are assigned to or updated
 * under a setting by that setting's id, removed on their own, and listed by
 * NotificationServerType. A separate pair reads and updates credentials foreign keys as strings.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface INotificationSettings
    {
        NotificationSetting Get(string id);
        List<NotificationSetting> Get();
        string Create(NotificationSetting notificationSetting);
        bool Create(IEnumerable<NotificationSetting> notificationSettings);
        int Update(NotificationSetting notificationSetting);
        bool Update(IEnumerable<NotificationSetting> notificationSettings);
        void Delete(NotificationSetting notificationSetting);
        bool Delete(IEnumerable<NotificationSetting> notificationSettings);
        bool AssignNotificationServers(IEnumerable<NotificationServer> notificationServers, string notificationSettingId);
        bool UpdateNotificationServers(IEnumerable<NotificationServer> notificationServers, string notificationSettingId);
        bool RemoveNotificationServers(IEnumerable<NotificationServer> notificationServers);
        List<string> GetNotificationServerCredentialsFk();
        void UpdateNotificationServerCredentialsFk(string credentialsFk);
        IEnumerable<NotificationServer> GetNotificationServers(NotificationServerType notificationServerType);
    }
}
