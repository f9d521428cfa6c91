using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Trial
{
    /// <summary>
    /// The licence and trial state returned to the portal.
    /// </summary>
    [DataContract]
    public class TrialDetails
    {
        [DataMember]
        public bool FullyLicensed { get; set; }

        /// <summary>
        /// URL to portal to continue license purchase
        /// </summary>
        [DataMember]
        public string Url { get; set; }

        /// <summary>
        /// False means the trial dates and days below were not read and should not be relied on.
        /// </summary>
        [DataMember]
        public bool TrialDetailsParsed { get; set; }

        [DataMember]
        public DateTime TrialStartDate { get; set; }

        /// <summary>
        /// TrialDays holds the length of the trial, kept alongside these dates.
        /// </summary>
        [DataMember]
        public DateTime TrialEndDate { get; set; }
        
        [DataMember]
        public int TrialDays { get; set; }

        /// <summary>
        /// This represents if a trial period can be started.  It ignore if the user
        /// has an existing active trial.
        /// </summary>
        [DataMember]
        public bool TrialStarted { get; set; }
    }
}
