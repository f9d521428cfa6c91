using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Installers
{
    [DataContract]
    public enum OperationCancelledReason
    {
        [EnumMember]
        None,

        [EnumMember]
        AppDirCannotBeCalculated,

        [EnumMember]
        MsiMissing,

        /// <summary>
        /// UnsupportedOs is explicitly 2, the same value MsiMissing gets by position, so the two
        /// share one numeric value.
        /// </summary>
        [EnumMember]
        UnsupportedOs = 2,
        // Appended for the agent installer (255), which names them.
        [EnumMember]
        LocalTokensDirectoryNotSet,
        [EnumMember]
        RemoteInstallerNotFound,
        // Appended for the engine (221), which names them.
        [EnumMember] UserExistsWithDifferentPermissions = 5,
        [EnumMember] InstallationIsAConflict = 6,
        [EnumMember] Unknown = 7,
        [EnumMember] NoVirtualMachine = 8
    }
}
