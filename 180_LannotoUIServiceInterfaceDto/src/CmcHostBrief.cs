namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// One host as reported by a central management connection.
    /// </summary>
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
        /// Carries the failure reason as an int code, not as text.
        /// </summary>
        [DataMember]
        // Pass the describing error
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
        /// The time goes as a string on the wire, not as a DateTime.
        /// </summary>
        [DataMember]
        /// <summary>
        /// Pass as DateTime and formal via ISO8601
        /// </summary>
        public string LastSuccessfulBackupTime { get; set; }

        [DataMember]
        /// <summary>
        /// Pass as DateTime and formal via ISO8601
        /// </summary>
        public string LastBackupTime { get; set; }

        [DataMember]
        public int OffsiteCopyStatus { get; set; }

        [DataMember]
        /// <summary>
        /// Pass as DateTime and formal via ISO8601
        /// </summary>
        public string LastSuccessfulOffsiteCopyTime { get; set; }

        [DataMember]
        /// <summary>
        /// Pass as DateTime and formal via ISO8601
        /// </summary>
        public string LastOffsiteCopyTime { get; set; }
    }
}
