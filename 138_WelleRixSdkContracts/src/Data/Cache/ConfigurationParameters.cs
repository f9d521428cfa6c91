/*
 * Configuration bundle: a certificate flag, a signaler port and three ApiIdentifier-keyed string
 * maps (base URLs, API keys, auth API keys), which stay null until assigned.
 */
using System.Collections.Generic;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Contracts.Data.Cache
{
    public class ConfigurationParameters
    {
        public bool AcceptAllCertificates { get; set; }

        public Dictionary<ApiIdentifier, string> BaseUrl { get; set; }

        public Dictionary<ApiIdentifier, string> ApiKeys { get; set; }

        public Dictionary<ApiIdentifier, string> AuthApiKeys { get; set; }

        public int SignalerPort { get; set; }

    }
}
