namespace Lannoto.Contracts.Data.CBT
{
    using System.Runtime.Serialization;

    /// <summary>
    ///     This class is used to retrieve information about the user's cbt product from an agent
    /// </summary>
    [DataContract]
    public class CbtProductDetailsCallHomeInfo
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        public CbtProductDetailsCallHomeInfo() { }

        /// <summary>
        ///     The agent's id
        /// </summary>
        [DataMember]
        public string AgentId { get; set; }

        /// <summary>
        ///     The license key value of the product
        /// </summary>
        [DataMember]
        public string LicenseKey { get; set; }

        /// <summary>
        ///     The tracking code (we.bo, fb, direct, edu, googke etc..)
        /// </summary>
        [DataMember]
        public string TrackingCode { get; set; }

        /// <summary>
        ///     The product's version number
        /// </summary>
        [DataMember]
        public string ProductVersion { get; set; }
    }
}
