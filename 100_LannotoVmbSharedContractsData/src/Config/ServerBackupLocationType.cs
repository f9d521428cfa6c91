using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// This type has no DataContract attribute, unlike its neighbours; Local is value 0.
    /// </summary>
    public enum ServerBackupLocationType
    {
        [EnumMember]
        Local,
        [EnumMember]
        Wan,
        [EnumMember]
        None,
        [EnumMember]
        Aos
    }
}
