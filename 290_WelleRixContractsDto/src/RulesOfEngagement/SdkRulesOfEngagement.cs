/*
 * Generic SDK settings whose rules are keyed by the caller's type T, with base URLs and header key
 * pairs looked up by API identifier. There is no constructor, so all three dictionaries stay null
 * until assigned.
 */
using System;
using System.Collections.Generic;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.RulesOfEngagement
{
    public class SdkRulesOfEngagement<T>
    {
        [Obsolete("The ApiInstance property is in the process of being replaced with the RegionId property.")]
        public ApiInstance ApiInstance { get; set; }
        public string RegionId { get; set; }
        public Dictionary<ApiIdentifier, string> BaseUrl { get; set; }
        public Dictionary<ApiIdentifier, ApiKeyPair> ApiKeys { get; set; }
        public string Version { get; set; }
        public DateTime SleepUntil { get; set; }
        public int SignalerPort { get; set; }
        public IDictionary<T, SdkRule> Rules { get; set; }
    }
}
