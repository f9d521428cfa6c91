/*
 * Holds two string constants that name arguments: one for a server address and one for an endpoint
 * configuration name.
 */
namespace Lannoto.Store.Services.Client
{
    using Lannoto.Common.Core;
    using Lannoto.Common.Tracing.Formatters;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Store.Kernel;
    using Lannoto.Store.Services.Contracts;
    using Lannoto.Store.Services.Contracts.OptionSupport;

    using Castle.MicroKernel;
    using Castle.Windsor;

    using Polly;
    using Polly.Registry;
    using Polly.Timeout;

    /// <summary>
    /// This class is internal and holds only constants, so the names can be used only inside this
    /// assembly, as Constants.Name.
    /// </summary>
    internal class Constants
    {
        /// <summary>
        /// Server address argument name.
        /// </summary>
        public const string ServerAddressArgumentName = "serverAddress";

        /// <summary>
        /// Endpoint configuration argument name.
        /// </summary>
        public const string EndpointConfigurationArgumentName = "endpointConfigurationName";
    }
}
