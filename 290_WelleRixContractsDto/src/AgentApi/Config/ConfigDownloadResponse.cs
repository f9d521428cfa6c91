/*
 * Delivers downloaded configuration as two lists, the virtual machines and the template briefs
 * they name by id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Config
{
    [Serializable]
    [DataContract]
    public class ConfigDownloadResponse
    {
        [DataMember]
        public List<ConfigVirtualMachine> VirtualMachines { get; set; }

        [DataMember]
        public List<ConfigTemplateBrief> Templates { get; set; }

    }
}
