/*
 * Formats a JSON web token as a bearer credential, either as a plain string or as a one-entry
 * Authorization header map.
 */
using System.Collections.Generic;

namespace WelleRix.Sdk.Mappers
{
    public static class JsonWebTokenMapper
    {
        public static string Map(this string jsonWebToken) => $"bearer {jsonWebToken}";

        public static Dictionary<string, string> MapAsHeaders(this string jsonWebToken) => new Dictionary<string, string> { { "Authorization", Map(jsonWebToken) } };
    }
}
