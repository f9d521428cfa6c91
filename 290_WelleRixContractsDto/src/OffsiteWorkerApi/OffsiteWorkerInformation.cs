/*
 * Describes an offsite worker: id, address, names, and protocol and product versions as strings,
 * plus control and data ports.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.OffsiteWorkerApi
{
    [DataContract]
    public class OffsiteWorkerInformation
    {
        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public string WorkerAddress { get; set; }

        [DataMember]
        public string WorkerName { get; set; }

        [DataMember]
        public string WorkerFriendlyName { get; set; }

        [DataMember]
        public string WorkerProtocolVersion { get; set; }

        [DataMember]
        public string WorkerProductVersion { get; set; }

        /// <summary>
        /// Ports are plain ints with no range check here; a member missing on read deserializes as
        /// 0.
        /// </summary>
        [DataMember]
        public int WorkerControlPort { get; set; }

        [DataMember]
        public int WorkerDataPort { get; set; }
    }
}
