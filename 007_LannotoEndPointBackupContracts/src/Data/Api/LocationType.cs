/*
 * Location kinds numbered from Unknown at zero; NETWORK is an alias of Network, value two.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    public enum LocationType
    {
        Unknown = 0,
        Physical,
        Network,
        Server,
        Directory,
        LocalPeer,
        RemotePeer,
        NETWORK = Network
    }
}
