/*
 * Summarises one host for display: its identity, connection failure state, cluster, license and
 * version details, and the status and times of its last backup and offsite copy.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class CmcHostBrief
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostLabel { get; set; }
               
        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// The failure reason is an int code, and ReconnectRequired is a separate flag; nothing
        /// here ties one to the other.
        /// </summary>
        [DataMember]
        public int FailedHostConnectionReason { get; set; }
               
        [DataMember]
        public bool ReconnectRequired { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public LicenseDetailsBrief LicenseDetails { get; set; }

        [DataMember]
        public CmcVersionDetailsBrief VersionDetails { get; set; }

        [DataMember]
        public int BackupStatus { get; set; }

        /// <summary>
        /// Backup and offsite copy each keep a last-successful time and a last time as separate
        /// strings, next to int status codes defined elsewhere.
        /// </summary>
        [DataMember]
        public string LastSuccessfulBackupTime { get; set; }

        [DataMember]
        public string LastBackupTime { get; set; }

        [DataMember]
        public int OffsiteCopyStatus { get; set; }

        [DataMember]
        public string LastSuccessfulOffsiteCopyTime { get; set; }

        [DataMember]
        public string LastOffsiteCopyTime { get; set; }
    }
}
