using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lannoto.Contracts.Data.ConfigBackup
{
    /// <summary>
    /// Values are sent by name, so the spelling of the last member must stay exactly as it is.
    /// </summary>
    [DataContract]
    public enum ConfigBackupFileSecurityTypes
    {
        [EnumMember]
        Default,
        [EnumMember]
        CloudSdk,
        [EnumMember]
        Unkown,
        // Appended for the configuration backup (189): None marks a file copied as it is, Custom
        // one whose own provider protects it.
        [EnumMember]
        None,
        [EnumMember]
        Custom
    }
}
