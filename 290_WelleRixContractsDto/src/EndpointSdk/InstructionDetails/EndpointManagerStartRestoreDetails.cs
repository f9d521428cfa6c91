/*
 * Instruction details for restoring files of one endpoint from a backup version in a realm. Data
 * is read from BackupLocation and written to RestoreLocation, and both use the same
 * LocationDetails type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerStartRestoreDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string RealmId { get; set; }

        /// <summary>
        /// Non-nullable, so an omitted version reads as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime RestoreVersion { get; set; }

        [DataMember]
        public LocationDetails RestoreLocation { get; set; }

        [DataMember]
        public LocationDetails BackupLocation { get; set; }

        /// <summary>
        /// Holds file ids as strings and is null unless it is assigned.
        /// </summary>
        [DataMember]
        public List<string> FileIdsToRestore { get; set; }
    }
}
