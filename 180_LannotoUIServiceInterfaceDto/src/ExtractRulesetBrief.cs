/*
 * Requests an extraction from one virtual disk: a list of path rules, a destination, and
 * credentials given as domain, user name and password.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    [DataContract]
    public class ExtractRulesetBrief
    {
        [DataMember]
        public string VirtualDiskId { get; set; }

        [DataMember]
        public List<RulesetPair> Ruleset { get; set; }

        [DataMember]
        public string Destination { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// One rule pairing a path with whether it is included; precedence between rules is not decided
    /// here.
    /// </summary>
    [DataContract]
    public class RulesetPair
    {
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public bool Include { get; set; }
    }
}
