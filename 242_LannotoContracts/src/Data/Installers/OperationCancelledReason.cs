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
    }
}
