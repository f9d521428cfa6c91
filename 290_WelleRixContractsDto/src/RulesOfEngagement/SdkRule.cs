/*
 * Serializable rule shaped like Rule, plus an ApiIdentifier member. The URL constructors set the
 * type, a MaxFrequency of zero, the enabled state, the Always allow mode and the current UTC time
 * for SleepUntil and LastRun. The parameterless one leaves everything at type defaults for
 * deserialization.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.RulesOfEngagement
{
    [DataContract]
    public class SdkRule
    {
        public SdkRule()
        {
        }

        /// <summary>
        /// Leaves ApiIdentifier at its type default; only the three-argument constructor sets it.
        /// </summary>
        public SdkRule(string url)
        {
            Url = url;
            Type = ApiType.Http;
            AllowWhen = RoeAllow.Always;
            MaxFrequency = 0;
            Disabled = false;
            SleepUntil = DateTime.UtcNow;
            LastRun = DateTime.UtcNow;
        }

        public SdkRule(string url, ApiType type, ApiIdentifier apiIdentifier)
        {
            Url = url;
            Type = type;
            MaxFrequency = 0;
            Disabled = false;
            SleepUntil = DateTime.UtcNow;
            LastRun = DateTime.UtcNow;
            AllowWhen = RoeAllow.Always;
		    ApiIdentifier=apiIdentifier;
		}

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public ApiType Type { get; set; }

        [DataMember]
        public long MaxFrequency { get; set; }

        [DataMember]
        public bool Disabled { get; set; }

        [DataMember]
        public DateTime SleepUntil { get; set; }

        [DataMember]
        public DateTime LastRun { get; set; }

        [DataMember]
        public RoeAllow AllowWhen { get; set; }

        [DataMember]
        public ApiIdentifier ApiIdentifier {get; set; }
	}
}
