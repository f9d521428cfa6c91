/*
 * Links one virtual machine, keyed by cluster and system id, to a template through TemplateId, and
 * carries whether StartFromScratchGranted is set.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Config
{
    [Serializable]
    [DataContract]
    public class ConfigVirtualMachine
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string SystemId { get; set; }

        [DataMember]
        public bool StartFromScratchGranted { get; set; }

        [DataMember]
        public string TemplateId { get; set; }
    }
}
