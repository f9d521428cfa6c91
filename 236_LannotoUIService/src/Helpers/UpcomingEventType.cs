/*
 * Names three kinds of upcoming event: a backup, an offsite copy, or a backup followed by an
 * offsite copy.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.Log;
using Lannoto.UI.Service.Interface;

namespace Lannoto.UI.Service.Helpers
{
    public enum UpcomingEventType
    {
        BackupOnly,
        OffsiteCopyOnly,
        BackupFollowedByOffsiteCopy,
    }
}
