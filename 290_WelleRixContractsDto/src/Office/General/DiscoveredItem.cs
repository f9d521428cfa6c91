/*
 * Records one item found by tenant discovery: its display name, discovery status and object type.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// An item found by discovery, with its kind and status.
    /// </summary>
    [DataContract]
    [Serializable]
    public class DiscoveredItem
    {
        /// <summary>
        /// The only constructor; DataContractSerializer creates instances without calling it, so
        /// deserialized objects bypass it.
        /// </summary>
        public DiscoveredItem(string displayName, MailboxDiscoveryStatus discoveryStatus, OfficeObjectType objectType)
        {
            DisplayName = displayName;
            DiscoveryStatus = discoveryStatus;
            ObjectType = objectType;
        }

        /// <summary>
        /// Setters stay public, so values can change after construction.
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public MailboxDiscoveryStatus DiscoveryStatus { get; set; }

        [DataMember]
        public OfficeObjectType ObjectType { get; set; }
    }
}
