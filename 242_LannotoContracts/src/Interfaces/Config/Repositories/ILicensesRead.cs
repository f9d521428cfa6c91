/*
 * Read-only license lookups return LicenseDetails for one license key or host id, or for all
 * licenses. Both deleted flags default to false.
 */
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface ILicensesRead
    {
        LicenseDetails Get(string licenseKey, bool licenseIsMarkedAsDeleted = false);
        LicenseDetails GetByHostId(string hostId);
        IEnumerable<LicenseDetails> Get(bool includeDeleted = false);
    }
}
