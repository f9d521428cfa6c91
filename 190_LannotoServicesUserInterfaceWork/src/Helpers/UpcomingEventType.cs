/*
 * Kinds of upcoming scheduled event, each with a Description attribute holding its display text.
 */
using System.ComponentModel;

namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public enum UpcomingEventType
    {
        [Description("Backup Only")]
        BackupOnly,
        [Description("Offsite Copy Only")]
        OffsiteCopyOnly,
        [Description("Backup and Offsite")]
        BackupFollowedByOffsiteCopy
    }
}
