/*
 * Repository contract for retention policies. It lists all policies or only the secondary mutable
 * ones, checks whether an id exists, and inserts, updates and deletes in both single and list
 * forms. Deletion can also take a list of ids. Separate operations are keyed by a pool id or by a
 * list of backup location ids, and one takes no arguments at all.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IRetentionPolicies
    {
        List<RetentionPolicy> GetRetentionPolicies();
        List<RetentionPolicy> GetSecondaryMutableRetentionPolicies();
        bool PolicyExists(string id);
        void InsertRetentionPolicy(RetentionPolicy retentionPolicy);
        void CreateMissingRetentionPolicy();
        void InsertRetentionPolicies(List<RetentionPolicy> retentionPolicies);
        void UpdateRetentionPolicy(RetentionPolicy retentionPolicy);
        void UpdateRetentionPolicies(List<RetentionPolicy> retentionPolicies);
        void ResetVirutalMachineSettingsRetention(string poolID);
        void DeleteRetentionPolicy(RetentionPolicy retentionPolicy);
        void DeleteRetentionPolicies(List<RetentionPolicy> retentionPolicies);
        void DeleteRetentionPolicies(List<string> retentionPolicyIds);
        void ChangeToNormalRetentionPolicies(List<string> backupLocationIds);
    }
}
