/*
 * Extends the virtual machine brief with its backup schedule entries and a list of preview
 * strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class BackupScheduleBrief : VirtualMachineBrief
    {
        [DataMember]
        public List<BackupScheduleItemBrief> BackupSchedules { get; set; }
        [DataMember]
        public List<string> Preview { get; set; }

        /// <summary>
        /// Both lists start empty, so callers can append schedule items and preview lines without
        /// creating the lists first.
        /// </summary>
        public BackupScheduleBrief()
        {
            this.BackupSchedules = new List<BackupScheduleItemBrief>();
            this.Preview = new List<string>();
        }
    }
}
