/*
 * Serializable request to extract files from a virtual disk by a list of path rules, each marking
 * a path as included or excluded, into a destination, with domain, user name and password strings
 * alongside.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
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
    /// One rule: a path and whether it is included (true) or excluded (false).
    /// </summary>
    [DataContract]
    public class RulesetPair
    {
        [DataMember]
        public string Path { get; set;}

        [DataMember]
        public bool Include { get; set; }
    }
}
