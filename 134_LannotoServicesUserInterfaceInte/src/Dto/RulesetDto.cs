/*
 * Describes an extraction from a virtual disk: a list of path rules, each marked for inclusion or
 * not, plus a destination and domain, user name and password strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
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

    [DataContract]
    public class RulesetPair
    {
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// When Include is false, the rule's path is marked as not included.
        /// </summary>
        [DataMember]
        public bool Include { get; set; }
    }
}
