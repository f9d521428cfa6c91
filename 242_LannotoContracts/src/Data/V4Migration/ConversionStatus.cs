using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.V4Migration
{
    /// <summary>
    /// Status goes over the wire by member name. Pending is the first member with value 0, so a new
    /// report item starts as Pending.
    /// </summary>
    [DataContract]
    public enum ConversionStatus
    {

        /// <summary>
        /// Renaming any member breaks stored or remote data that still carries the old name.
        /// </summary>
        [EnumMember]
        Pending,
        /// <summary>
        /// Conversion is being processed.
        /// </summary>
        [EnumMember]
        Processing,
        /// <summary>
        /// The conversion was successful.
        /// </summary>
        [EnumMember]
        Successful,
        /// <summary>
        /// The conversion Failed.
        /// </summary>
        [EnumMember]
        Failed
    }
}
