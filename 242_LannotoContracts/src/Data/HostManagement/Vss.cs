/*
 * Lists the reasons a virtual machine's VSS support can be reported as unavailable, as a
 * serializable enum nested in an otherwise empty data contract class.
 */
namespace Lannoto.Contracts.Data.HostManagement
{
    [System.Runtime.Serialization.DataContract]
    public class Vss
    {
        /// <summary>
        /// NotAvailable is fixed at 0 and is the value of any unset field. Each later member counts
        /// up by one in declaration order, so VmNotTurnedOn is 1 and the last member is 18. The
        /// serializer writes enum members by name, so renaming one changes serialized data, while
        /// inserting one mid-list shifts the numbers of every member after it.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public enum NotSupportedReason
        {
            [System.Runtime.Serialization.EnumMember]
            NotAvailable = 0,
            [System.Runtime.Serialization.EnumMember]
            VmNotTurnedOn,
            [System.Runtime.Serialization.EnumMember]
            QuiesedSnapshotsNotSupported,
            [System.Runtime.Serialization.EnumMember]
            VmNotInGreenStatus,
            [System.Runtime.Serialization.EnumMember]
            VssManifestNotSupported,
            [System.Runtime.Serialization.EnumMember]
            ManifestDoesNotContainBackupXmlFile,
            [System.Runtime.Serialization.EnumMember]
            XmlParsingFailed,
            [System.Runtime.Serialization.EnumMember]
            BackupManifestCouldNotBeDownloaded,
            [System.Runtime.Serialization.EnumMember]
            NotWindows,
            [System.Runtime.Serialization.EnumMember]
            UsingGuestAgent,
            [System.Runtime.Serialization.EnumMember]
            NotSupported,
            [System.Runtime.Serialization.EnumMember]
            NoTools,
            [System.Runtime.Serialization.EnumMember]
            ToolsNotInstalled,
            [System.Runtime.Serialization.EnumMember]
            ToolsNotRunning,
            [System.Runtime.Serialization.EnumMember]
            HasIndependentDisks,
            [System.Runtime.Serialization.EnumMember]
            HasIndependentPersistentDisks,
            [System.Runtime.Serialization.EnumMember]
            HasIndependentNonPersistentDisks,
            [System.Runtime.Serialization.EnumMember]
            KnownUnsupportedWorkload,
            /// <summary>
            /// New reasons added after this member leave every existing numeric value unchanged.
            /// </summary>
            [System.Runtime.Serialization.EnumMember]
            VmwareVssServicesDetectedOnHostToken
        }

    }
}
