using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Only ManualProxy implies that proxy address settings are in use.
    /// </summary>
    [DataContract]
    public enum ProxyOptions
    {
        [EnumMember]
        NoProxy,

        [EnumMember]
        AutomaticallyDetectSettings,

        [EnumMember]
        ManualProxy,
    }
}
