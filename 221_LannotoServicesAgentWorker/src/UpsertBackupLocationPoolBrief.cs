/*
 * Groups backup location pool briefs, reset flag briefs and one security challenge credentials
 * brief into a single object; it holds data only.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker
{
    public class UpsertBackupLocationPoolBrief
    {
        public List<BackupLocationPoolBrief> backupLocationPoolBriefs { get; set; }
        public List<ResetFlagBrief> resetFlagBriefs { get; set; }
        public SecurityChallengeCredentialsBrief securityBrief { get; set; }
    }
}
