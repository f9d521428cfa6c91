/*
 * Data contract reply holding license key assignment results, keyed by string and kept sorted by
 * that key.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class AssignLicenseKeyResponse
    {
        public AssignLicenseKeyResponse()
        {
            // Starts empty so results can be added at once; SortedList.Add throws on a duplicate
            // key.
            AssignmentResults = new SortedList<string, AssignLicenseKeyResult>();
        }

        [DataMember]
        public SortedList<string, AssignLicenseKeyResult> AssignmentResults { get; set; }
    }
}
