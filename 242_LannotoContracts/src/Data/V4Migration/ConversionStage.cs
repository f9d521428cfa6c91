using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.V4Migration
{
    /// <summary>
    /// Conversion Stage
    /// 0 - Profile Data
    /// 1 - Local Backup Data
    /// 2 - Offsite Backup Data
    /// 3 - Others
    /// </summary>
    [DataContract]
    public enum ConversionStage
    {
        /// <summary>
        /// Profile Data folder
        /// </summary>
        [EnumMember]
        ProfileFolder,
        /// <summary>
        /// Local Backup Data
        /// </summary>
        [EnumMember]
        LocalBackup,
        /// <summary>
        /// Offsite Backup Data
        /// </summary>
        [EnumMember]
        OffsiteCopy,
        /// <summary>
        /// Other
        /// </summary>
        [EnumMember]
        Other
    }
}
