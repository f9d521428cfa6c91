using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Contains details related to the cloud backup location
    /// </summary>
    [DataContract()]
    public class CloudBackupLocation : BackupLocation
    {
        /// <summary>
        /// The location type is fixed by the constructor so a deserialized or new instance reports
        /// Cloud.
        /// </summary>
        public CloudBackupLocation()
        {
            LocationType = LocationType.Cloud;
        }

        [DataMember]
        public UserAccountCredential Credential { get; set; }

        [DataMember]
        public CloudBackupLocationType CloudType { get; set; }

        /// <summary>
        /// Gets the credential's user name.
        /// </summary>
        /// <returns>The credential's user name.</returns>
        /// <seealso cref="T:System.Object"/>
        public override string ToString()
        {
            // Throws NullReferenceException when Credential is null.
            return Credential.Username;
        }

        /// <summary>
        /// Query whether a path is an lannoto shared path
        /// </summary>
        /// <returns>Always false for a cloud backup location.</returns>
        public override bool IsLannotoShared()
        {
            return false;
        }

        /// <summary>
        /// Copies this backup location.
        /// </summary>
        /// <returns>The new copy of this type.</returns>
        public object Clone()
        {
            // Credential must be non-null here; the copy keeps its hash settings and clear-text
            // flag.
            return new CloudBackupLocation
            {
                ID = ID,
                Description = Description,
                BackupLocationPoolId = BackupLocationPoolId,
                Priority = Priority,
                Credential = new UserAccountCredential(Credential.ID, Credential.Username, Credential.Password, Credential.HashType, Credential.HashIterations, Credential.PasswordIsClearText),
                LocationType = LocationType,
                CloudType = CloudType
            };
        }


        /// <summary>
        /// Enum representing different types of cloud backup locations, like Azure
        /// </summary>
        public enum CloudBackupLocationType
        {
            /// <summary>
            /// Unknown is 0, so it is the value an unset CloudType takes.
            /// </summary>
            [EnumMember]
            Unknown = 0,
            [EnumMember]
            Azure = 1
        }
    }
}
