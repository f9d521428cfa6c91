/*
 * Data contract describing one extraction from a virtual disk, with a ruleset mapping string keys
 * to booleans, a destination, and a domain, user name and password.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class ExtractRuleset
    {
        [DataMember]
        public string VirtualDiskId { get; set; }

        /// <summary>
        /// SortedList keeps its keys unique and in sorted order, and adding a duplicate key with
        /// Add throws.
        /// </summary>
        [DataMember]
        public SortedList<string, bool> Ruleset { get; set; }

        [DataMember]
        public string Destination { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
