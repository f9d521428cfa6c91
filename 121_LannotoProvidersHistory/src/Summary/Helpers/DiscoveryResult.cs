/*
 * Carries a discovery outcome: a cluster id, string-keyed error messages and a completion flag.
 */
using Lannoto.Contracts.Data.Messages;
using System.Collections.Generic;

namespace Lannoto.Providers.History.Summary.Helpers
{
    public class DiscoveryResult
    {
        public string ClusterId { get; set; }
        /// <summary>
        /// SortedList keeps entries in key order, and Add throws on a duplicate key.
        /// </summary>
        public SortedList<string, ErrorMessage> HostErrors { get; set; }
        public bool Completed { get; set; }
    }
}
