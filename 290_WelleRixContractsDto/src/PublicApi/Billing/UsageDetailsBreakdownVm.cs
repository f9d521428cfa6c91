/*
 * Describes one usage breakdown entry by path, name and agent type code as an int.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageDetailsBreakdownVm
    {

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int AgentType { get; set; }
    }
}
