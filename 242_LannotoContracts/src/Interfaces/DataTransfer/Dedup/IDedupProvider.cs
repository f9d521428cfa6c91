/*
 * Factory for deduplication objects. A configuration provider is built from a profile folder
 * provider, and that configuration provider then feeds both the service factory and the admin
 * factory.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Logging;
using System;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

public interface IDedupProvider
{
    /// <summary>
    /// Also binds the job id, authentication token and realm id to the service it builds.
    /// </summary>
    IDedupService CreateDedupService(DedupService dedupServiceDetails, bool dedupEnabled, string jobId, string authenticationToken, Guid realmId, IConfigurationProvider configurationProvider, ILogProvider logger);
    IDedupServiceAdmin CreateDedupServiceAdmin(DedupService dedupServiceDetails, IConfigurationProvider configurationProvider, ILogProvider logger);
    IConfigurationProvider CreateConfigurationProvider(IProfileFolderProvider profileFolderProvider, ILogProvider logger);
    DedupService GetDedupServiceDetails(IProfileFolderProvider profileFolderProvider, ILogProvider logger);
}
