using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data {
    /// <summary>
    /// HTTP verbs as a data contract; reordering them would change their numeric values.
    /// </summary>
    [DataContract]
    public enum HttpMethodType {
        [EnumMember]
        Get,
        [EnumMember]
        Post,
        [EnumMember]
        Patch,
        [EnumMember]
        Delete
    }

    /// <summary>
    /// Severity of a cloud error, ordered from least to most serious.
    /// </summary>
    public enum AosCloudErrorSeverity {
        Info,
        Warning,
        Critical,
        // The names the console link (140) uses: minor, major and plain errors on the same scale.
        Minor = Info,
        Major = Warning,
        Error = Critical
    }
}
