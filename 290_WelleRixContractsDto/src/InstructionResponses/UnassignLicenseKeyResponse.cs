/*
 * Returns the results of unassigning license keys, keyed by string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    [System.Serializable]
    public class UnassignLicenseKeyResponse
    {
        public UnassignLicenseKeyResponse()
        {
            // SortedList keeps entries ordered by key with the default string comparer, and Add
            // throws on a duplicate key.
            Results = new SortedList<string, UnassignLicenseKeyResult>();
        }

        [DataMember]
        public SortedList<string, UnassignLicenseKeyResult> Results { get; set; }
    }
}
