/*
 * Carries client settings through data contract serialization: a flag to accept all certificates,
 * base URLs and API keys keyed by ApiIdentifier, and a port number.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.Contracts.Data.MspClient {
    [DataContract]
    public class MspConfigurationParameters {
        [DataMember]
        public bool AcceptAllCertificates { get; set; }
        /// <summary>
        /// Neither dictionary has an initializer, so each stays null unless it is assigned.
        /// </summary>
        [DataMember]
        public Dictionary<ApiIdentifier, string> BaseUrl { get; set; }
        [DataMember]
        public Dictionary<ApiIdentifier, string> ApiKeys { get; set; }
        [DataMember]
        public int SignalerPort { get; set; }
    }
}
