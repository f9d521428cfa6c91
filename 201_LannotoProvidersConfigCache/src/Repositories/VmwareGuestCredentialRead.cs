/*
 * Returns the cached VMware guest credential whose ID equals the given VM database id, compared
 * exactly and case-sensitively, or null when none matches; the cached object itself is returned
 * without any mapper, unlike the other repositories.
 */
using System;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;


namespace Lannoto.Providers.Config.Cache.Repositories
{
	public class VmwareGuestCredentialRead : IVmwareGuestCredentialRead
	{
		private IConfigCacheDatabase configurtationDatabase;

		public VmwareGuestCredentialRead(IConfigCacheDatabase configurtationDatabase)
		{
			if (configurtationDatabase == null) throw new ArgumentNullException(nameof(configurtationDatabase));
			this.configurtationDatabase = configurtationDatabase;
		}

		public VmwareGuestCredential Get(string VirtualMachineDbId)
		{
			return configurtationDatabase.VmwareGuestCredential.FirstOrDefault(w => w.ID == VirtualMachineDbId);
		}
	}
}
