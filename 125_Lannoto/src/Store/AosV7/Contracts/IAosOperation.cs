using Lannoto.Obs.SharedContracts;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.AosV7.Contracts
{
    /// <summary>
    /// Contract only: each implementation binds these two operations to one backup location passed
    /// per call, so the same instance can serve several locations without holding state for any of
    /// them.
    /// </summary>
    public interface IAosOperation
    {
        /// <summary>
        /// Uploads retention policies per ENTITY (not per dataset, NOT per event)
        /// to AOS so they are attached to the latest entity restore point.
        /// Overwrites old retention polcies for this entity if any.
        /// This means we are now thinking on an entity level and not on event level.
        /// </summary>
        /// <param name="backupLocation">Backup location to upload retention</param>
        /// <param name="entityRetentionPolicy">Retention policy per entity</param>
        void UpsertEntityRetentionPolicies(ServerBackupLocation backupLocation, System.Collections.Generic.IList<EntityRetentionPolicy> entityRetentionPolicy);

        /// <summary>
        /// Gets the installation id associated with this location.
        /// This provides uniqueness between solutions, based on the installation
        /// that was used to produce AOS data.
        /// 
        /// Caveat is that two MSP installations installed with the same
        /// service account will have the same installation id and
        /// produce the same database. For example if an MSP installs
        /// for two of their customers and is used to back up clients
        /// of both, the clients will end up in one database.
        /// </summary>
        string GetInstallationId(ServerBackupLocation backupLocation);
    }
}
