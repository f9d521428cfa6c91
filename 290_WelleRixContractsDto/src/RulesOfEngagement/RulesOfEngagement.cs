/*
 * Mutable container for rules keyed by call identifier, with a version and an overall sleep time.
 * It also groups the base addresses and signaler endpoint for a consumer SDK, and carries no data
 * contract attributes.
 */
using System;
using System.Collections.Generic;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.RulesOfEngagement
{
    public class RulesOfEngagement
    {
        public RulesOfEngagement()
        {
            // Starts empty rather than null, so entries can be added at once.
            Rules = new Dictionary<ApiCallIdentifier, Rule>();
        }

        public ApiInstance ApiInstance { get; set; }

        public string Version { get; set; }

        public DateTime SleepUntil { get; set; }

        public IDictionary<ApiCallIdentifier, Rule> Rules { get; set; }

        #region consumer sdk parts

        public string AuthenticationApiBaseUrl { get; set; }

        public string AgentApiBaseUrl { get; set; }

        public string SignalerAddress { get; set; }

        public int SignalerPort { get; set; }

        public string PublicApiBaseUrl { get; set; }
        public string RulesOfEngagementBaseUrl { get; set; }

        #endregion consumer sdk parts
    }
}
