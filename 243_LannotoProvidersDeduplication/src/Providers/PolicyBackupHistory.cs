/*
 * Holds one policy backup history entry: the version timestamp, the backup result and the
 * CdpBackupHistoryType value.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Cdp;

namespace Lannoto.Providers.Deduplication.Providers
{
    class PolicyBackupHistory
    {
        public DateTime VersionTimestamp { get; set; }

        public BaseResult BackupResult { get; set; }

        public CdpBackupHistoryType CdpBackupHistoryType { get; set; }
    }
}
