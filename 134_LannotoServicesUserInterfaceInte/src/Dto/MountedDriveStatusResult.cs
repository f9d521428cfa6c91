/*
 * Serializable reply holding a list of mounted drive status briefs and a SimpleResponse. The list
 * is null until assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class MountedDriveStatusResult
    {
        [DataMember] public List<MountedDriveStatusBrief> MountedDriveStatuses { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
