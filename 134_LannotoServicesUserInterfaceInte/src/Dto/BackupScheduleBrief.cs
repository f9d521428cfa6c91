/*
 * Adds a list of backup schedule items and a list of preview strings to the virtual machine brief.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class BackupScheduleBrief :
        VirtualMachineBrief
    {
        [DataMember]
        public List<BackupScheduleItemBrief> BackupSchedules { get; set; }

        [DataMember]
        public List<string> Preview { get; set; }
    }
}
