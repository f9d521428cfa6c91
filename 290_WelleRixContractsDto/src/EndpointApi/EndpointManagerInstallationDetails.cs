/*
 * Reports an endpoint manager's version, data port and backup configuration flags as a data
 * contract.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    /// <summary>
    /// Installation state of an endpoint manager.
    /// </summary>
    [DataContract]
    public class EndpointManagerInstallationDetails
    {
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Text, not a number, so no port range is checked here.
        /// </summary>
        [DataMember]
        public string DataPort { get; set; }

        [DataMember]
        public bool ConfigBackupSet { get; set; }

        [DataMember]
        public bool HasBackupPolicy { get; set; }
    }
}
