/*
 * Extends the virtual machine summary with the last attempted offsite copy's time, transfer size
 * and duration at the most recently active offsite location; the time is nullable and the other
 * two are preformatted strings.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class VirtualMachineWithMostRecentlyActiveOffsiteLocationDetailsBrief : VirtualMachineBrief
    {
        [DataMember]
        public DateTime? LastAttemptedOffsiteCopyTimeOfTheMostRecentlyActiveOffsiteLocation { get; set; }

        [DataMember]
        public string LastAttemptedOffsiteCopyTransferSizeOfTheMostRecentlyActiveOffsiteLocation { get; set; }

        [DataMember]
        public string LastAttemptedOffsiteCopyDurationOfTheMostRecentlyActiveOffsiteLocation { get; set; }
    }
}
