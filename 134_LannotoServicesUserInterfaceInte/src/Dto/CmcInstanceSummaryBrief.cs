/*
 * Summarizes one CMC instance for the user interface. It carries the ICmcInstance members (label,
 * version, exclusion flag, connection details and host list), then adds status codes and a
 * last-update text that the interface does not require.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class CmcInstanceSummaryBrief : ICmcInstance
    {
        #region ICmcInstance

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public bool Exclude { get; set; }

        [DataMember]
        public CmcConnectionBrief ConnectionDetails { get; set; }

        [DataMember]
        public List<CmcHostBrief> Hosts { get; set; }

        #endregion

        /// <summary>
        /// The status codes are plain ints, so their meaning is set by whatever code fills this
        /// object.
        /// </summary>
        [DataMember]
        public int ConnectionStatus { get; set; }

        [DataMember]
        public int BackupLocationStatus { get; set; }

        [DataMember]
        public string LastUpdate { get; set; }
    }
}
