/*
 * Summarizes offsite copy status for one item: whether a location exists and whether copies were
 * attempted, staleness and warning flags, the last result as an integer code, the id of the last
 * errored job, and the last attempt time with a ready-made message, result text and result class
 * string.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{ 
    [DataContract]
    public class OffsiteCopySummary 
    {
        [DataMember]
        public bool HasOffsiteLocation { get; set; }
        [DataMember]
        public bool HasAttemptedOffsiteCopy { get; set; }
        [DataMember]
        public bool HasAttemptedOffsiteCopyOnAllOfTheSetLocations { get; set; }
        [DataMember]
        public int LastOffsiteCopyResult { get; set; }
        [DataMember]
        public bool OffsiteCopyStale { get; set; }
        [DataMember]
        public bool OneOfLastOffsiteCopiesHasWarnings { get; set; }
        [DataMember]
        public string LastErroredOffsiteCopyJobId { get; set; }
        /// <summary>
        /// Null when no attempt time is recorded.
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedOffsiteCopyTime { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyTimeMessage { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyResultText { get; set; }
        [DataMember]
        public string LastAttemptedOffsiteCopyResultClass { get; set; }
    }
}
