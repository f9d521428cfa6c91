/*
 * Kinds of upcoming scheduled event: a backup, an offsite copy, or a backup followed by an offsite
 * copy.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public enum UpcomingEventType
    {
        BackupOnly,
        OffsiteCopyOnly,
        BackupFollowedByOffsiteCopy
    }
}
