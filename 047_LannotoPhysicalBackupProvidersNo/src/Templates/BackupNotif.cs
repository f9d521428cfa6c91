/*
 * Builds the body of the e-mail sent when a backup ends. It turns a result entry into notification
 * info and hands that to the shared WriteOperation of AosCopyNotifBase.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications.Templates
{
    /// <summary>
    /// The e-mail sent when a backup ends.
    /// </summary>
    public class BackupNotif : AosCopyNotifBase
    {
        private readonly AosCopyNotifInfo notifInfo;

        public BackupNotif(ResultEntry resultEntry)
        {
            ResultEntry = resultEntry;
            notifInfo = AosCopyNotifInfo.FromResultEntry(resultEntry);
        }

        public ResultEntry ResultEntry { get; }

        public virtual string TransformText()
        {
            // This is the one template that passes true; the restore and offsite restore ones pass
            // false.
            WriteOperation("backup", notifInfo, true);
            return GenerationEnvironment.ToString();
        }
    }
}
