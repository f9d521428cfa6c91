using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using System.Collections.Generic;
namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
    /// <summary>
    /// Manages this server's link to the cloud management console.
    /// </summary>
    public interface IAosCmcManager
    {
        /// <summary>
        /// Needs the same portal key and credentials as Register, and is used to fetch the entity
        /// tree before choosing account pairs.
        /// </summary>
        AosMspDetails GetMspDetails(string portalKey, string portalUsername, string portalPassword);

        /// <summary>
        /// Registers the local AOS with the cmc.
        /// </summary>
        /// <param name="portalKey">The portalKey of the account we want to register against.</param>
        /// <param name="portalUsername">Required for portal key validation.</param>
        /// <param name="portalPassword">Required for portal key validation.</param>
        /// <param name="serverAddress">The external address of the server.</param>
        /// <param name="cmcAccountManagementPairs">Tree dto structure representing the cloud control link between the accounts.</param>
        void Register(string portalKey, string portalUsername, string portalPassword, string serverAddress, List<CmcAccountManagementPair> cmcAccountManagementPairs);

        /// <summary>
        /// Unregisters the local AOS server from the cloud.
        /// </summary>
        void UnRegister();

        /// <summary>
        /// Reconnects the local AOS server to the cloud with the current settings.
        /// </summary>
        void Reconnect();

        /// <summary>
        /// Gets the cmc connected state.
        /// </summary>
        /// <returns>Dto which contains info about the local AOS node cloud connection.</returns>
        MspStatus GetCmcStatus();

        /// <summary>
        /// True once the server is registered with the console; unlike GetCmcStatus it does not
        /// report connection details.
        /// </summary>
        bool IsLinkedToCmc();
    }
}
