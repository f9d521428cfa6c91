/*
 * Applies a retention policy to a set of backup histories, given an optional time for the last
 * successful milestone version, and returns the outcome as RetentionVersions.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    public interface IRetentionPolicy
    {
        RetentionVersions ApplyPolicy(IEnumerable<BackupHistory> backupHistories, DateTime? lastSuccessfulMilestoneVersion);
    }
}
