/*
 * Request describing a restore: the source endpoint, realm, version, key and file IDs, and the
 * locations to restore from and to.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class RestoreDetails
    {
        public bool RestoreToEpm { get; set; }

        public bool RestoreToZip { get; set; }

        public RestoreType RestoreType { get; set; }
        public EndPointMachineIdentifier EndpointToRestore { get; set; }
        public Guid RealmId { get; set; }
        public string EndpointMachineName { get; set; }
        public string EncryptionKey { get; set; }
        public DateTime RestoreVersion { get; set; }
        /// <summary>
        /// Typed as BaseLocation so any derived location type, such as LocationDetails, can be used
        /// here and in RestoreLocation.
        /// </summary>
        public BaseLocation BackupLocation { get; set; }
        public List<string> FileIdsToRestore { get; set; }
        public BaseLocation RestoreLocation { get; set; }
    }
}
