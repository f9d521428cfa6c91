/*
 * Builds deduplication service clients, admin clients and configuration providers for callers that
 * reach it through the shared Instance. Connection details come from one of two sources. The
 * configuration provider's override values win when all three are set: a non-empty id, a non-empty
 * address and a port above zero. Otherwise the details read by GetDedupServiceDetails from the
 * JSON file at the profile folder's connection path are used. Callers usually load those details
 * first and pass them to CreateDedupService or CreateDedupServiceAdmin.
 */
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.Service;
using System;
using System.Reflection;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class DedupProvider : IDedupProvider
    {
        /// <summary>
        /// Used only by GetDedupServiceDetails to read the connection details file.
        /// </summary>
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        private static DedupProvider instance;

        /// <summary>
        /// Protected, so outside code gets an instance only through Instance or a subclass.
        /// </summary>
        protected DedupProvider() { }

        /// <summary>
        /// Created lazily on the first get. The setter can replace it, and assigning null makes the
        /// next get build a fresh DedupProvider.
        /// </summary>
        public static DedupProvider Instance
        {
            get
            {
                if (instance == null)
                    instance = new DedupProvider();

                return instance;
            }
            set
            {
                instance = value;
            }
        }

        public IDedupService CreateDedupService(DedupService dedupServiceDetails, bool dedupEnabled, string jobId, string authenticationToken, Guid realmId, IConfigurationProvider configurationProvider, ILogProvider logger)
        {
            // True only when all three override values are usable. For example, a set id and
            // address with port 0 gives false, so the pre-loaded details are used.
            bool usingFallback = !string.IsNullOrEmpty(configurationProvider.DedupServiceId) &&
          !string.IsNullOrEmpty(configurationProvider.DedupServiceAddress) &&
          configurationProvider.DedupServicePort > 0;

            // Without a complete override, a non-empty Id is required. A null dedupServiceDetails
            // also throws here because of the ?. operator.
            if (!usingFallback && string.IsNullOrEmpty(dedupServiceDetails?.Id)) throw new Exception("ALTERR_DEDUPPROVIDER_001");

            // Even when disabled, the NoDedupService gets its id with the same precedence:
            // override first, then the loaded details.
            if (!dedupEnabled)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Deduplication is disabled, using NoDedupService");
                return new NoDedupService(usingFallback ? configurationProvider.DedupServiceId : dedupServiceDetails.Id, logger);
            }

            if (usingFallback)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Taking DedupService details from override file");
                return new DedupServiceClient(
                    configurationProvider.DedupServiceId,
                    configurationProvider.DedupServiceAddress,
                    configurationProvider.DedupServicePort,
                    jobId,
                    authenticationToken,
                    realmId,
                    configurationProvider,
                    logger);
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), "Taking DedupService details from pre-loaded config");
            // Address and Port from the loaded details are passed on unchecked; only Id was
            // validated above.
            return new DedupServiceClient(dedupServiceDetails.Id, dedupServiceDetails.Address, dedupServiceDetails.Port, jobId, authenticationToken, realmId, configurationProvider, logger);
        }

        public IDedupServiceAdmin CreateDedupServiceAdmin(DedupService dedupServiceDetails, IConfigurationProvider configurationProvider, ILogProvider logger)
        {
            // Same three-part override test as CreateDedupService, but only the override address
            // and port reach the admin client; the id is not passed.
            if (!string.IsNullOrEmpty(configurationProvider.DedupServiceId) && !string.IsNullOrEmpty(configurationProvider.DedupServiceAddress) && configurationProvider.DedupServicePort > 0)
            {
                return new DedupServiceAdminClient(configurationProvider.DedupServiceAddress, configurationProvider.DedupServicePort, logger);
            }

            // A null details object throws only when no complete override exists.
            if (dedupServiceDetails == null) throw new Exception("ALTERR_DEDUPPROVIDER_002");
            return new DedupServiceAdminClient(dedupServiceDetails.Address, dedupServiceDetails.Port, logger);
        }

        public IConfigurationProvider CreateConfigurationProvider(IProfileFolderProvider profileFolderProvider, ILogProvider logger)
        {
            return new ConfigurationProvider(profileFolderProvider, logger);
        }

        /// <summary>
        /// Returns the details or throws; it never returns null. Any exception inside the try, such
        /// as a deserialization failure, is logged and replaced by the 003 error without the
        /// original as inner exception. A missing file, or a file that deserializes to null, falls
        /// through to the 004 error.
        /// </summary>
        public DedupService GetDedupServiceDetails(IProfileFolderProvider profileFolderProvider, ILogProvider logger)
        {
            try
            {
                if (FileOp.Exists(profileFolderProvider.DedupServiceConnectionDetailsPath))
                {

                    ConfigDetails dedupServiceDetails = jsonSerializer.DeserializeFromDisk<ConfigDetails>(profileFolderProvider.DedupServiceConnectionDetailsPath);
                    if (dedupServiceDetails != null)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Default Dedup Service Details found");
                        return new DedupService
                        {
                            Id = dedupServiceDetails.Id,
                            Address = dedupServiceDetails.Address,
                            Port = dedupServiceDetails.Port
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Default Dedup Service Details could not be retrieved", ex);
                throw new Exception("ALTERR_DEDUPPROVIDER_003");
            }
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Default Dedup Service Details were not found");

            throw new Exception("ALTERR_DEDUPPROVIDER_004");
        }
    }
}
