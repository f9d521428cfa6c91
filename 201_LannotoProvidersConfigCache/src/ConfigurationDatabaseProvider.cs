namespace Lannoto.Providers.Config.Cache
{
    using Lannoto.Contracts.Helpers;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Cache;
    using Lannoto.Contracts.Interfaces.Database;
    using System;

    /// <summary>
    /// Initializes new instance of <see cref="ConfigurationDatabaseProvider"/>
    /// </summary>
    public class ConfigurationDatabaseProvider : IDatabaseProvider<IConfigurationUow>
    {
        /// <summary>
        /// The factory responsible for generating a <see cref="IConfigurationUow"/>
        /// </summary>
        private readonly IBasicFactory<IContext<IConfigurationUow>> factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationDatabaseProvider"/>
        /// </summary>
        /// <param name="factory">The factory responsible for generating a <see cref="IConfigurationUow"/></param>
        public ConfigurationDatabaseProvider(IBasicFactory<IContext<IConfigurationUow>> factory)
        {
            // A null factory is rejected here so that DbContext never builds a shell around
            // nothing.
            if (factory == null) throw new ArgumentNullException("factory");
            this.factory = factory;
        }

        /// <summary>
        /// Gets the configuration context shell
        /// </summary>
        public Shell<IContext<IConfigurationUow>> DbContext => new Shell<IContext<IConfigurationUow>>(factory);
    }
}
