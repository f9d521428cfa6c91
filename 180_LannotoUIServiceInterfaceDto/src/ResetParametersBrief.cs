/*
 * Parameters for a reset: a job id, the virtual machine and host names, a location and an int
 * reason code.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ResetParametersBrief
    {
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string VmName { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public BackupLocationBrief ResetLocation { get; set; }

        /// <summary>
        /// An int code, whereas ResetFlagBrief.ResetReason is a string.
        /// </summary>
        [DataMember]
        public int ResetBackupReason { get; set; }
    }
}
