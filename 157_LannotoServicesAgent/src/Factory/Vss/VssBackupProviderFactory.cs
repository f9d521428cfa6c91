using System;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Providers.Vss;
using JetBrains.Annotations;

namespace Lannoto.Services.Agent.Factory.Vss
{
    /// <summary>
    /// Agent's VSS backup provider factory.
    /// </summary>
    public class VssBackupProviderFactory : IVssBackupProviderFactory
    {
        /// <summary>
        /// Factory to provide instances of Hyper-V config provider.
        /// </summary>
        private readonly IHyperVConfigFactory hyperVConfigFactory;

        /// <summary>
        /// Class for working with Path Timestamps.
        /// </summary>
        private readonly IPathTimestampProvider pathTimestampProvider;

        /// <summary>
        /// VSS handler to generate VSS instance(s) to work with.
        /// </summary>
        private readonly IVssHandler vssHandler;

        /// <summary>
        /// Config database provider containing required data to execute backup.
        /// </summary>
        private readonly IDatabaseProvider<IConfigurationUow> configProvider;

        /// <summary>
        /// The controller logger path builder.
        /// </summary>
        private readonly IControllerLoggerPathBuilder controllerLoggerPathBuilder;

        /// <summary>
        /// The log provider factory.
        /// </summary>
        private readonly ILogProviderFactory logProviderFactory;

        /// <summary>
        /// Initializes a new instance of the Backup task Factory class.
        /// </summary>
        /// <param name="hyperVConfigFactory">Factory to provide instances of Hyper-V config provider.</param>
        /// <param name="pathTimestampProvider">Class for working with Path Timestamps.</param> 
        /// <param name="vssHandler">VSS handler to generate VSS instance(s) to work with.</param>
        /// <param name="configProvider">Config database provider containing required data to execute backup.</param>
        /// <param name="controllerLoggerPathBuilder">The controller logger path builder.</param>
        /// <param name="logProviderFactory">The log provider factory.</param>
        public VssBackupProviderFactory(
            [NotNull] IHyperVConfigFactory hyperVConfigFactory,
            [NotNull] IPathTimestampProvider pathTimestampProvider,
            [CanBeNull] IVssHandler vssHandler,
            [NotNull] IDatabaseProvider<IConfigurationUow> configProvider,
            [NotNull] IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            [NotNull] ILogProviderFactory logProviderFactory)
        {
            if (hyperVConfigFactory == null)
            {
                throw new ArgumentNullException(nameof(hyperVConfigFactory));
            }

            if (pathTimestampProvider == null)
            {
                throw new ArgumentNullException(nameof(pathTimestampProvider));
            }

            if (configProvider == null)
            {
                throw new ArgumentNullException(nameof(configProvider));
            }

            if (controllerLoggerPathBuilder == null)
            {
                throw new ArgumentNullException(nameof(controllerLoggerPathBuilder));
            }

            if (logProviderFactory == null)
            {
                throw new ArgumentNullException(nameof(logProviderFactory));
            }

            this.hyperVConfigFactory = hyperVConfigFactory;
            this.pathTimestampProvider = pathTimestampProvider;
            this.vssHandler = vssHandler;
            this.configProvider = configProvider;
            this.controllerLoggerPathBuilder = controllerLoggerPathBuilder;
            this.logProviderFactory = logProviderFactory;
        }

        /// <summary>
        /// Each call builds a new provider that shares this factory's dependencies. The per-call
        /// log provider and file paths are passed through unchanged, and the override files default
        /// to empty strings.
        /// </summary>
        public IVssBackupProvider CreateVssBackupProvider(
            ILogProvider logProvider, 
            string vssLogFile,
            string writerOverrideFile = "",
            string enableProvidersFile = "",
            string providerOverrideFile = "")
        {
            return new VssBackupProvider(
                hyperVConfigProvider: this.hyperVConfigFactory,
                pathTimestampProvider: this.pathTimestampProvider,
                vssHandler: this.vssHandler,
                configProvider: this.configProvider,
                controllerLoggerPathBuilder: this.controllerLoggerPathBuilder,
                logProviderFactory: this.logProviderFactory,
                logProvider: logProvider,
                vssLogFile: vssLogFile,
                writerOverrideFile: writerOverrideFile,
                enableProvidersFile: enableProvidersFile,
                providerOverrideFile: providerOverrideFile);
        }

        /// <summary>
        /// Does not dispose anything. The assignment only clears the local parameter.
        /// </summary>
        public void Release(IVssBackupProvider vssBackupProvider)
        {
            vssBackupProvider = null;
        }
    }
}
