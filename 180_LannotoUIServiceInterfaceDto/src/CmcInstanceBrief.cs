/*
 * Two DTOs implement ICmcInstance and share a label, version, exclude flag and connection details.
 * CmcInstanceBrief adds bookkeeping for connection attempts and communication errors.
 * CmcInstanceSummaryBrief adds the hosts behind the instance, its connection and backup location
 * statuses, and a last-update time.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    [System.Serializable]
    public class CmcInstanceBrief : ICmcInstance
    {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Nullable, so an instance with no recorded attempt holds null rather than
        /// DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedConnect { get; set; }

        [DataMember]
        public int CommunicationErrorCount { get; set; }

        [DataMember]
        public bool Exclude { get; set; }

        [DataMember]
        public CmcConnectionBrief ConnectionDetails { get; set; }
    }

    [DataContract]
    public class CmcInstanceSummaryBrief : ICmcInstance
    {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public bool Exclude { get; set; }
        
        [DataMember]
        public CmcConnectionBrief ConnectionDetails { get; set; }

        /// <summary>
        /// Not created by any constructor, so it is null until a list is assigned.
        /// </summary>
        [DataMember]
        public List<CmcHostBrief> Hosts { get; set; }

        [DataMember]
        public int ConnectionStatus { get; set; }

        [DataMember]
        public int BackupLocationStatus { get; set; }

        [DataMember]
        /// <summary>
        /// Pass as DateTime and formal via ISO8601
        /// </summary>
        public string LastUpdate { get; set; }
    }
}
