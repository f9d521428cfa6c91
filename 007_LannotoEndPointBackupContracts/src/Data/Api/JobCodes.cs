/*
 * Job codes; queued and Queued are separate members that differ only in letter case.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    public enum JobCodes
    {
        queued,
        complete,
        in_progress,
        Queued,
        Done,
        BACKUP_PROCESS_QUEUED,
        ScheduleCancelled
    }
}
