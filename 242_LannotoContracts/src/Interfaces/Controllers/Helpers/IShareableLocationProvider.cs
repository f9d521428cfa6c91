/*
 * Decides, for a host and a local backup location, whether that location must be shared.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
	public interface IShareableLocationProvider
	{
		bool MustShare(Host host, LocalBackupLocation localBackupLocation);
	}
}
