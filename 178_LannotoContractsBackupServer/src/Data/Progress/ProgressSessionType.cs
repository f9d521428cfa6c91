/*
 * Tells IProgressManager.StartProgressSession whether the tracked session is a backup, restore or
 * retention.
 */
using System;

namespace Lannoto.Contracts.BackupServer.Data.Progress
{
    public enum ProgressSessionType
    {
        Backup,
        Restore,
        Retention
    }
}
