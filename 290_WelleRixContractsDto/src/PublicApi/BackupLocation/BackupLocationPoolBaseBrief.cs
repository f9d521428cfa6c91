/*
 * Defines three backup location pool contracts. A base holds the id, primary and default flags and
 * the priority. A full pool adds its backup locations and subscribers, and a subscriber entry
 * names a virtual machine and its host.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.BackupLocation
{
    [Serializable]
    [DataContract]
    public class BackupLocationPoolBaseBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public bool IsPrimary { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
        [DataMember]
        public bool? IsCMCManaged { get; set; }
        [DataMember]
        public string OffsiteServerId { get; set; }        
        [DataMember]
        public int? BackupPriority { get; set; }
    }
    
    /// <summary>
    /// Because it inherits the base, a full pool carries Id, IsPrimary, IsDefault and the other
    /// base fields alongside its location and subscriber lists. Either list can be null when it is
    /// not sent.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BackupLocationPoolBrief : BackupLocationPoolBaseBrief
    {
        [DataMember]
        public bool? IsDriveRotation { get; set; }
        [DataMember]
        public List<BackupLocationBrief> BackupLocations { get; set; }

        [DataMember] 
        public List<BackupLocationPoolSubscribersBrief> Subscribers { get; set; }
    }

    [Serializable]
    [DataContract]
    public class BackupLocationPoolSubscribersBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string HostId { get; set; }     
    }
}
