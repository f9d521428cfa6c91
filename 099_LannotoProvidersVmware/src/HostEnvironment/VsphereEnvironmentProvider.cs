using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Models.HostManagement;
using Lannoto.Contracts.Interfaces.Tracing;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Repositories.Vmware;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Providers.Vmware.Helpers.DataObjects;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Providers.Vmware.Helpers.EntitiesFactory;
using Vim25Api;
using Lannoto.Contracts.Interfaces.Vmware.TasksMonitor;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    public class VSphereEnvironmentProvider : IVSphereEnvironmentProvider
    {
        private readonly ILogProvider logProvider;
        private readonly IProviderFactory providerFactory;

        /// <summary>
        /// The factory is required, but a null log provider is replaced with a no-op one so logging
        /// calls never hit null.
        /// </summary>
        public VSphereEnvironmentProvider(IProviderFactory providerFactory,
            ILogProvider logProvider)
        {
            if (providerFactory == null)
                throw new ArgumentNullException(nameof(providerFactory));

            this.providerFactory = providerFactory;
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        /// This overload leaves providerFactory null, and it throws on a null logger, so the
        /// fallback in the following assignment never applies here.
        /// </summary>
        public VSphereEnvironmentProvider(ILogProvider logProvider)
        {
            if (logProvider == null)
                throw new ArgumentNullException(nameof(logProvider));

            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        #region HostEnvironmentProvider

        /// <summary>
        /// The label combines the runtime type name and the method name passed in by the caller.
        /// </summary>
        private void Log(string text, string methodName, Exception ex = null)
        {
            if (logProvider == null)
                return;

            if (ex == null)
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName), text);
            else
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName), text, ex);

            if (Environment.UserInteractive)
                Console.WriteLine(text);
        }

        #endregion
    }
}
