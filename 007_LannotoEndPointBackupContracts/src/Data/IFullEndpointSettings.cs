using System.Collections.Generic;
using Lannoto.Store.Contracts;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    /// <summary>
    /// Pairs endpoint settings with SAS tokens keyed by RealmResource, one token per resource.
    /// </summary>
    public interface IFullEndpointSettings
    {
        /// <summary>
        /// Gets or sets the endpoint settings.
        /// </summary>
        /// <value>
        /// The endpoint settings.
        /// </value>
        EndpointSettings EndpointSettings { get; set; }

        /// <summary>
        /// Gets or sets the SAS tokens.
        /// </summary>
        /// <value>
        /// The SAS tokens.
        /// </value>
        Dictionary<RealmResource, string> Tokens { get; set; }

        /// <summary>
        /// Compares the token set with another dictionary so callers can skip redundant updates
        /// when only the tokens could change.
        /// </summary>
        bool AreSasTokensEqual(Dictionary<RealmResource, string> otherSasTokens);
    }
}
