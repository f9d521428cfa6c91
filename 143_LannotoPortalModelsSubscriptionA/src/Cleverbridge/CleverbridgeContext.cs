/*
 * Describes a Cleverbridge link as a URL, a SessionUrl flag and an ordered list of key/value
 * parameters.
 */
using System.Collections.Generic;

namespace Lannoto.PortalModels.SubscriptionApi.Cleverbridge
{
    public class CleverbridgeContext
    {
        public bool SessionUrl { get; set; }

        public string Url { get; set; }

        public List<CleverbridgeUrlParameter> Parameters { get; set; }

        public CleverbridgeContext()
        {
            // Starts empty so callers can Add without a null check.
            Parameters = new List<CleverbridgeUrlParameter>();
        }
    }

    public class CleverbridgeUrlParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
