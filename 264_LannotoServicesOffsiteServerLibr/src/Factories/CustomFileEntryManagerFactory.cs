/*
 * Creates custom file entry managers for physical machines only. For each call it builds a payload
 * for the entity over the fixed file name "Results.altdb" and wraps it in a new
 * CustomFileEntryManager with the caller's temp folder and the factory's logger.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.Data;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using System;

namespace Lannoto.Services.OffsiteServer.Library.Factories
{
    public class CustomFileEntryManagerFactory : ICustomFileEntryManagerFactory
    {
        private readonly IOffsiteServerProviderFactory providerFactory;
        private readonly ILogProvider logger;

        public CustomFileEntryManagerFactory(IOffsiteServerProviderFactory providerFactory, ILogProvider logger)
        {
            this.providerFactory = providerFactory;
            this.logger = logger;
        }

        /// <summary>
        /// Any entity type other than PhysicalMachine (the drive backups) throws NotSupportedException.
        /// </summary>
        public ICustomFileEntryManager GetCustomFileEntryManager(EntityIdentifier entity, string tempFolder)
        {
            if(entity.EntityType == EntityIdentifier.EntityTypes.PhysicalMachine)
            {

                var entityCustomPayload = new EntityCustomPayload(entity, "Results.altdb", false, true);
                return new CustomFileEntryManager(entityCustomPayload, tempFolder, logger);
            }
            else
            {
                // The exception message is only the entity type name.
                throw new NotSupportedException(string.Format("{0}", entity.EntityType));
            }
        }
    }
}
