/*
 * Pairs a BackUpAllDisks flag with a DisksToBackUp list; nothing here clears or checks the list
 * when the flag is true.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerVolumeDetails
    {
        [DataMember] public bool BackUpAllDisks { get; set; }
        [DataMember] public List<PhysicalServerVolume> DisksToBackUp { get; set; }
    }
}
