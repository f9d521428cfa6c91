using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HttpClient
{
    /// <summary>
    /// Values are sent by name across the contract.
    /// </summary>
    [DataContract]
    public enum HttpMethodType
    {
        [EnumMember]
        Get,
        [EnumMember]
        Post,
        [EnumMember]
        Patch,
        [EnumMember]
        Put,
        [EnumMember]
        Delete,
        // Appended for the MSP client (294), which names them.
        [EnumMember] GET
    }
}
