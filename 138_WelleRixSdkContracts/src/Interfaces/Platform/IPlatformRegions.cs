/*
 * Declares blocking platform lookups that return CloudReturnResult. They return all regions, a
 * list of PlatformRegionService entries, or a single PlatformRegion found by entity id, access key
 * or tenant id.
 */
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.PlatformApi;

namespace WelleRix.Sdk.Contracts.Interfaces.Platform
{
    public interface IPlatformRegions
    {
        CloudReturnResult<List<PlatformRegion>> GetRegions();

        CloudReturnResult<List<PlatformRegionService>> GetRegionServiceMap();

        CloudReturnResult<PlatformRegion> GetRegionByEntityId(string entityId);

        CloudReturnResult<PlatformRegion> GetRegionByAccessKey(string accessKey);

        CloudReturnResult<PlatformRegion> GetRegionByTenantId(string tenantId);
    }
}
