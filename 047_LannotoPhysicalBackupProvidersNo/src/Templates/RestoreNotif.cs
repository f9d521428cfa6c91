/*
 * Builds the body of the e-mail sent when a restore ends. It turns a result entry into
 * notification info and hands that to the shared WriteOperation of AosCopyNotifBase.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications.Templates
{
    /// <summary>
    /// The e-mail sent when a restore ends.
    /// </summary>
    public class RestoreNotif : AosCopyNotifBase
    {
        private readonly AosCopyNotifInfo notifInfo;

        public RestoreNotif(ResultEntry resultEntry)
        {
            ResultEntry = resultEntry;
            notifInfo = AosCopyNotifInfo.FromResultEntry(resultEntry);
        }

        public ResultEntry ResultEntry { get; }

        public virtual string TransformText()
        {
            // The same call as the offsite restore template, except for the operation name shown.
            WriteOperation("restore", notifInfo, false);
            return GenerationEnvironment.ToString();
        }
    }
}
