/*
 * Converts restore-point metadata in both directions between RestorableServerDetails or
 * RestorableRealmDetails and the cloud's PhysicalServerRestorableServer or
 * PhysicalServerRestorableRealm. It also flattens per-realm time lists into sorted
 * PhysicalServerBackupVersion records. Each list is converted element by element through the
 * single-item methods, skipping nulls. Three list methods share the name
 * ToPhysicalServerRestorableRealmList. The compiler picks one by the list's element type, so the
 * name does not show the direction.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    [ExcludeFromCodeCoverage]
    public static class PhysicalServerRestorableServerMapper
    {
        /// <summary>
        /// Converts from RestorableServerDetails class to PhysicalServerRestorableServer class
        /// </summary>
        /// <param name="restorableServerDetails">RestorableServerDetails</param>
        /// <returns>PhysicalServerRestorableServer</returns>
        public static PhysicalServerRestorableServer ToPhysicalServerRestorableServer(
            this RestorableServerDetails restorableServerDetails)
        {
            if (restorableServerDetails == null)
            {
                return null;
            }

            return new PhysicalServerRestorableServer()
            {
                Realms = ToPhysicalServerRestorableRealmList(restorableServerDetails.RealmDetailsList),
                ServerName = restorableServerDetails.MachineName
            };
        }

        /// <summary>
        /// Converts from List RestorableServerDetails to List PhysicalServerRestorableServer
        /// </summary>
        /// <param name="restorableRealmDetailsList">List RestorableServerDetails</param>
        /// <returns>List PhysicalServerRestorableServer</returns>
        public static List<PhysicalServerRestorableServer> ToPhysicalServerRestorableRealmList(
            this List<RestorableServerDetails> restorableRealmDetailsList)
        {
            // Despite its name, this overload converts a list of servers, not realms. It calls
            // ToPhysicalServerRestorableServer on each non-null element.
            if (restorableRealmDetailsList == null)
            {
                return null;
            }

            var realmResults = new List<PhysicalServerRestorableServer>();
            foreach (var realm in restorableRealmDetailsList)
            {
                if (realm == null)
                {
                    continue;
                }

                realmResults.Add(realm.ToPhysicalServerRestorableServer());
            }

            return realmResults;
        }

        /// <summary>
        /// Converts from RestorableRealmDetails class to PhysicalServerRestorableRealm class
        /// </summary>
        /// <param name="restorableRealmDetails">RestorableRealmDetails</param>
        /// <returns>PhysicalServerRestorableRealm</returns>
        public static PhysicalServerRestorableRealm ToPhysicalServerRestorableRealm(
            this RestorableRealmDetails restorableRealmDetails)
        {
            if (restorableRealmDetails == null)
            {
                return null;
            }

            return new PhysicalServerRestorableRealm
            {
                RealmId = restorableRealmDetails.EntityDetails,
                IsEncrypted = restorableRealmDetails.IsEncrypted,
                RequireEncryptionKey = restorableRealmDetails.IsEncrypted,
            };
        }

        /// <summary>
        /// Converts from PhysicalServerRestorableRealm class to RestorableRealmDetails class 
        /// </summary>
        /// <param name="physicalServerRestorableRealm">PhysicalServerRestorableRealm</param>
        /// <returns>RestorableRealmDetails</returns>
        public static RestorableRealmDetails ToRestorableRealmDetails(
            this PhysicalServerRestorableRealm physicalServerRestorableRealm)
        {
            if (physicalServerRestorableRealm == null)
            {
                return null;
            }

            return new RestorableRealmDetails()
            {
                IsEncrypted = physicalServerRestorableRealm.IsEncrypted,
                EntityDetails = physicalServerRestorableRealm.RealmId.ToString(),
                IsNewEncryptionKeyNeeded = physicalServerRestorableRealm.IsEncrypted
            };
        }

        /// <summary>
        /// Converts from List RestorableRealmDetails to List PhysicalServerRestorableRealm
        /// </summary>
        /// <param name="restorableRealmDetailsList">List RestorableRealmDetails</param>
        /// <returns> List PhysicalServerRestorableRealm</returns>
        public static List<PhysicalServerRestorableRealm> ToPhysicalServerRestorableRealmList(
            this List<RestorableRealmDetails> restorableRealmDetailsList)
        {
            if (restorableRealmDetailsList == null)
            {
                return null;
            }

            var realms = new List<PhysicalServerRestorableRealm>();
            foreach (var realm in restorableRealmDetailsList)
            {
                // Null realms are skipped, so the output can be shorter than the input and holds
                // no nulls.
                if (realm == null)
                {
                    continue;
                }

                realms.Add(realm.ToPhysicalServerRestorableRealm());
            }

            return realms;
        }

        /// <summary>
        /// Converts from List PhysicalServerRestorableRealm to List RestorableRealmDetails
        /// </summary>
        /// <param name="physicalServerRestorableRealmList">List of PhysicalServerRestorableRealm </param>
        /// <returns> List RestorableRealmDetails</returns>
        public static List<RestorableRealmDetails> ToPhysicalServerRestorableRealmList(
            this List<PhysicalServerRestorableRealm> physicalServerRestorableRealmList)
        {
            if (physicalServerRestorableRealmList == null)
            {
                return null;
            }

            var realms = new List<RestorableRealmDetails>();
            foreach (var realm in physicalServerRestorableRealmList)
            {
                // Same null skipping as above, in the opposite direction.
                if (realm == null)
                {
                    continue;
                }

                realms.Add(realm.ToRestorableRealmDetails());
            }

            return realms;
        }

        /// <summary>
        /// Converts from PhysicalServerRestorableServer class to RestorableServerDetails
        /// </summary>
        /// <param name="physicalServerRestorableServer">PhysicalServerRestorableServer</param>
        /// <returns> RestorableServerDetails </returns>
        public static RestorableServerDetails ToRestorableServerDetails(
            this PhysicalServerRestorableServer physicalServerRestorableServer)
        {
            if (physicalServerRestorableServer == null)
            {
                return null;
            }

            return new RestorableServerDetails()
            {
                MachineName = physicalServerRestorableServer.ServerName,
                RealmDetailsList = ToPhysicalServerRestorableRealmList(physicalServerRestorableServer.Realms)
            };
        }

        /// <summary>
        /// Flattens a map from realm to its backup times into one record per time, each carrying
        /// that realm's id and encryption flags, then sorts the list newest first. With realm A
        /// holding t1 and t3 and realm B holding t2 (t1 &lt; t2 &lt; t3), the result is t3/A, t2/B,
        /// t1/A. Here RequireEncryptionKey comes from IsNewEncryptionKeyNeeded, unlike the
        /// single-time overload below, which uses IsEncrypted.
        /// </summary>
        public static List<PhysicalServerBackupVersion> ToPhysicalServerBackupVersion(this Dictionary<RestorableRealmDetails, List<System.DateTime>> groupedVersions)
        {
            if (groupedVersions == null)
            {
                return null;
            }

            var versions = new List<PhysicalServerBackupVersion>();
            foreach (var keyValuePair in groupedVersions)
            {
                var realmDetails = keyValuePair.Key;
                foreach (var version in keyValuePair.Value)
                {
                    var psversion = new PhysicalServerBackupVersion
                    {
                        Version = version,
                        RealmId = realmDetails.EntityDetails,
                        IsEncrypted = realmDetails.IsEncrypted,
                        RequireEncryptionKey = realmDetails.IsNewEncryptionKeyNeeded
                    };

                    versions.Add(psversion);
                }
            }

            // OrderByDescending is stable, so versions with equal times keep the dictionary's
            // enumeration order.
            versions = versions.OrderByDescending(backupVersion => backupVersion.Version).ToList();
            return versions;
        }

        /// <summary>
        /// Single-time counterpart of the method above, for a caller that already holds one time
        /// and its realm.
        /// </summary>
        public static PhysicalServerBackupVersion ToPhysicalServerBackupVersion(this System.DateTime restorableVersion, RestorableRealmDetails realmDetails)
        {
            return new PhysicalServerBackupVersion
            {
                Version = restorableVersion,
                RealmId = realmDetails.EntityDetails,
                IsEncrypted = realmDetails.IsEncrypted,
                RequireEncryptionKey = realmDetails.IsEncrypted
            };
        }
    }
}
