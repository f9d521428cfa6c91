/*
 * Builds the body of the e-mail sent when an offsite restore ends. It turns a result entry into
 * notification info and hands that to the shared WriteOperation of AosCopyNotifBase.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications.Templates
{
    /// <summary>
    /// The e-mail sent when a offsite restore ends.
    /// </summary>
    public class AosRestoreNotif : AosCopyNotifBase
    {
        private readonly AosCopyNotifInfo notifInfo;

        public AosRestoreNotif(ResultEntry resultEntry)
        {
            ResultEntry = resultEntry;
            notifInfo = AosCopyNotifInfo.FromResultEntry(resultEntry);
        }

        public ResultEntry ResultEntry { get; }

        public virtual string TransformText()
        {
            // Only the backup template passes true here; both restore templates pass false.
            WriteOperation("offsite restore", notifInfo, false);
            return GenerationEnvironment.ToString();
        }
    }
}
