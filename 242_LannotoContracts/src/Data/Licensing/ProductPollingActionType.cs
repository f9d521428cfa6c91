using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
    /// <summary>
    /// A specific action type that indicates a need to poll for product updated
    /// </summary>
    [DataContract]
    public enum ProductPollingActionType
    {
        /// <summary>
        /// Numbering starts at 1, so a default 0 matches no defined member.
        /// </summary>
        [EnumMember]
        Install = 1,

        [EnumMember]
        Activation,

        [EnumMember]
        Reactivate,
    }
}
