using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Workers;
using System;
using System.Reflection;
using Topshelf;

namespace Lannoto.Services.UserInterface.Startup
{
	/// <summary>
	///   The microkernel allows us to host the actual UI service in order to
	///   allow for error handling and service recover ability without jamming
	///   the hosting scaffolding into the UserInterfaceService class.
	/// </summary>
	public class UserInterfaceServiceControl : ServiceControl
	{

		private ServiceControl userInterfaceService;
		private System.Threading.Thread startupThread;
		public bool Start(HostControl
			hostControl)
		{
			try
			{
				// Ensure that the service does not get host more than once
				// as we do not want an infinite loop in the case where the
				// service is requested to start and happen to prevent a
				// reoccurring infinite number of threads being spawned due
				// to the thread having a non 0 exit code.
				if (userInterfaceService != null)
				{
					return true;
				}

				// We need this in its own thread in order to interrupt its
				// sleep, and avoid a recalcitrant service close.
				this.startupThread = new System.Threading.Thread(() =>
				{
					// Load our user interface service that polls our agent for any
					// errors.
					this.userInterfaceService = this.ConstructUserInterface();
					this.userInterfaceService.Start(hostControl);
				});
				this.startupThread.Start();
			}
			catch (Exception ex)
			{ return false; }

			return true;
		}

		public bool Stop(HostControl
			hostControl)
		{
			try
			{
				if (this.userInterfaceService != null)
				{
					this.userInterfaceService.Stop(hostControl);
				}
			}
			catch (Exception ex)
			{ return false; }

			return true;
		}

		/// <summary>
		///   Constructs our intentionally de-coupled user interface in order
		///   to preserve its core service host agnostic.
		/// </summary>
		/// <returns>An implementation of our agent used to watch for errors.</returns>
		public ServiceControl ConstructUserInterface()
		{
			Lannoto.Providers.Logging.LogProvider logProvider = new Lannoto.Providers.Logging.LogProvider("C:\\ProgramData\\Lannoto\\LannotoBackupProfile\\Logs\\UserInterfaceService.log");

			var uiProviderFactory = new Lannoto.Factories.UserInterfaceProviderFactory(logProvider);

			var protectedDataHeader = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			Lannoto.Base.Utilities.DataSerializers.JsonSerializer jsonSerializer = new Lannoto.Base.Utilities.DataSerializers.JsonSerializer();
			Lannoto.Services.Agent.Proxy.AgentProxyHelper<Lannoto.Services.Agent.Interface.IAgentService> agentServiceProxyHelper = new Lannoto.Services.Agent.Proxy.AgentProxyHelper<Lannoto.Services.Agent.Interface.IAgentService>(logProvider);
			var fileProtector = new Lannoto.Base.Security.ProtectedDataFileProtector(jsonSerializer, protectedDataHeader, System.Security.Cryptography.DataProtectionScope.LocalMachine);
			var profileFolderProvider = new Lannoto.Providers.PathBuilders.ProfileFolderProvider(new Lannoto.Providers.PathBuilders.ProductBrandManager(string.Empty), null, null);
			Lannoto.Factories.UserInterfaceServiceOverrideFactory overrideFactory = new Lannoto.Factories.UserInterfaceServiceOverrideFactory();
			var overrideProvider = new Lannoto.Providers.Overrides.OverrideProvider(logProvider, profileFolderProvider, overrideFactory);
			var communicationSecurityProvider = new Lannoto.Providers.Security.CommunicationSecurityProvider(logProvider);
			Lannoto.Services.UserInterface.Proxy.UserInterfaceServiceManager userInterfaceManager = new Lannoto.Services.UserInterface.Proxy.UserInterfaceServiceManager(new Lannoto.Services.UserInterface.Worker.ServiceImplementation.UserInterfaceService(logProvider, agentServiceProxyHelper, uiProviderFactory, fileProtector, overrideProvider, communicationSecurityProvider), uiProviderFactory, logProvider, fileProtector);
			Lannoto.Services.UserInterface.Worker.UserInterfaceWorker worker = new Lannoto.Services.UserInterface.Worker.UserInterfaceWorker(logProvider, userInterfaceManager);

			return new UserInterface(logProvider, worker);
		}
	}

	/// <summary>
	/// Provides the hosted startup for our user interface service.
	/// </summary>
	public class UserInterface : ServiceControl
	{
		private readonly ILogProvider logProvider;
		private readonly IWorker userInterfaceWorker;

		/// <summary>
		///   Constructor for our user interface.
		/// </summary>
		/// <param name="logProvider">Handles logging.</param>
		/// <param name="userInterfaceWorker">Handles the worker tasks.</param>
		public UserInterface(ILogProvider logProvider, IWorker userInterfaceWorker)
		{
			// Parameter validation.
			if (logProvider == null)
			{
				throw new ArgumentNullException(nameof(logProvider));
			}

			// Parameter validation.
			if (userInterfaceWorker == null)
			{
				throw new ArgumentNullException(nameof(userInterfaceWorker));
			}

			this.logProvider = logProvider;
			this.userInterfaceWorker = userInterfaceWorker;
		}

		/// <summary>
		///   Begins the hosted service operations.
		/// </summary>
		/// <param name="hostControl">Handles host operations.</param>
		/// <returns>True to indicate that the operation succeeded.</returns>
		public bool Start(HostControl hostControl)
		{
			try
			{
				this.userInterfaceWorker.Start();
			}
			catch (Exception exception)
			{
				this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), exception);
			}

			return true;
		}

		/// <summary>
		///   Stops the worker and prepares for application shutdown.
		/// </summary>
		/// <param name="hostControl">Handles host operations.</param>
		/// <returns>True to indicate that the operation succeeded.</returns>
		public bool Stop(HostControl hostControl)
		{
			try
			{
				this.userInterfaceWorker.Stop();
			}
			catch (Exception exception)
			{
				this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), exception);
			}

			return true;
		}
	}
}
