/*
 * Looks up or creates LannotoUser records for a host, either by Host object or by host id, and
 * saves one from a credential. The Credential and Host aliases pick the SharedContracts Config
 * types, since Lannoto.Contracts.Data.Config is imported as well.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Credential = Lannoto.Vmb.SharedContracts.Data.Config.Credential;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;

namespace Lannoto.Contracts.Interfaces.DriveManagement
{
    public interface ILannotoUsersProvider
    {
        LannotoUser GetLastUserOrConstructNewIfNecessary(Host host);
        LannotoUser GetLast(Host host);
        LannotoUser GetLast(string hostId);
        LannotoUser ConstructAndGetNext(Host host);
        LannotoUser SaveLannotoUser(Credential credential, string hostIdOrLocalhost);
    }
}
