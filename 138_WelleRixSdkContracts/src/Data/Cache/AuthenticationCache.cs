/*
 * Holds cached authentication state: a token, entity and client ids, and a region. The constructor
 * presets RegionId to "eu-central-1" and the obsolete nullable ApiInstance to Us, so both are
 * non-null until overwritten.
 */
using System;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Contracts.Data.Cache
{
    public class AuthenticationCache
    {
        public AuthenticationCache()
        {
            RegionId = "eu-central-1";
            ApiInstance = WelleRix.Contracts.Dto.Enums.Common.ApiInstance.Us;
        }

        public string JsonWebToken { get; set; }

        public string EntityId { get; set; }

        public string ClientId { get; set; }

        public string RegionId { get; set; }

        [Obsolete("The ApiInstance property is deprecated and is only used for backwards compatibility purposes. Please use the RegionId property instead.")]
        public ApiInstance? ApiInstance { get; set; }
    }
}
