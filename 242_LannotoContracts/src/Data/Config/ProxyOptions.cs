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

        // The backup agent's (259) names: no proxy, a proxy given by hand, the system's proxy.
        None = NoProxy,
        Manual = ManualProxy,
        System = AutomaticallyDetectSettings,
    }
}
