/*
 * Holds the outcome of an update check, and marks every property as a data member, so all five are
 * serialized.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Updates
{
    [DataContract]
    public class CheckForUpdateDetails
    {
        [DataMember]
        public string LatestProductVersion { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string DownloadURL { get; set; }

        /// <summary>
        /// ManualCheck is the one field that CheckForUpdateResponse does not carry.
        /// </summary>
        [DataMember]
        public bool ManualCheck { get; set; }

        [DataMember]
        public bool Notify { get; set; }
    }
}
