/*
 * Mpm tenant contract for fetching inactive tenants as a list of strings and purging tenants
 * through a PurgeTenantsMpmRequest, each blocking or Task-returning.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.Mpm.General;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Mpm
{
    public interface IMpm
    {
        CloudReturnResult<List<string>> GetInactiveTenants();

        Task<CloudReturnResult<List<string>>> GetInactiveTenantsAsync();

        CloudReturnResult PurgeTenants(PurgeTenantsMpmRequest purgeTenantsRequest);

        Task<CloudReturnResult> PurgeTenantsAsync(PurgeTenantsMpmRequest purgeTenantsRequest);
    }
}
