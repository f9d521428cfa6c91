using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts;


namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class FullEndpointSettings : IFullEndpointSettings
    {
        public EndpointSettings EndpointSettings { get; set; }
        public Dictionary<RealmResource, string> Tokens { get; set; }

        /// <summary>
        /// True only when both dictionaries hold the same keys and each key maps to an
        /// ordinal-equal token. Equal counts plus no keys missing from the other side also rule out
        /// extra keys. Both dictionaries must be non-null.
        /// </summary>
        public bool AreSasTokensEqual(Dictionary<RealmResource, string> otherSasTokens)
        {
            if (Tokens.Count != otherSasTokens.Count) // to make sure otherTokens doesn't contain less or more
            {
                return false;
            }
            if (Tokens.Keys.Except(otherSasTokens.Keys).Any())  // to make sure otherTokens doesn't contain different
            {
                return false;
            }
            if (Tokens.Keys.Except(otherSasTokens.Keys).Any()) // to make sure otherTokens doesn't contain different
            {
                return false;
            }
            // This lookup cannot miss, because the key sets were matched above.
            foreach (var token in Tokens)
            {
                if (!string.Equals(token.Value, otherSasTokens[token.Key]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
