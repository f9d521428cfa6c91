/*
 * Serializable rule for one URL, holding a call type, frequency limit, disabled flag, sleep and
 * last-run times, and an allow condition. Both URL constructors give the other members the same
 * defaults, while the parameterless one leaves every member at its type default for a deserializer
 * to fill.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.RulesOfEngagement
{
    [DataContract]
    public class Rule
    {
        public Rule()
        {
        }

        public Rule(string url)
        {
            Url = url;
            Type = ApiType.Http;
            AllowWhen = RoeAllow.Always;
            MaxFrequency = 0;
            Disabled = false;
            // Each property reads the clock on its own, so SleepUntil and LastRun can differ by a
            // few ticks.
            SleepUntil = DateTime.UtcNow;
            LastRun = DateTime.UtcNow;
        }

        public Rule(string url, ApiType type)
        {
            Url = url;
            Type = type;
            MaxFrequency = 0;
            Disabled = false;
            SleepUntil = DateTime.UtcNow;
            LastRun = DateTime.UtcNow;
            AllowWhen = RoeAllow.Always;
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
    }
}
