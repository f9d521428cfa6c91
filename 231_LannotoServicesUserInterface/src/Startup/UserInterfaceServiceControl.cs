/*
 * Starts the user interface service in the background. Start spawns a thread that builds the full
 * object graph with ConstructUserInterface and then starts it, so the host gets an answer
 * immediately. The built ServiceControl is kept in a field that Stop reads. A Stop arriving before
 * the thread has assigned it stops nothing.
 */
using System;
using System.Threading;
using Topshelf;

using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Environment;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Factories;
using Lannoto.Providers.Overrides;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Security;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Proxy;
using Lannoto.Services.UserInterface.Worker;
using Lannoto.Services.UserInterface.Worker.ServiceImplementation;
using Lannoto.Services.UserInterface.Startup;

using System.Security.Cryptography;

namespace Lannoto.Services.UserInterface.Startup
{
   public class UserInterfaceServiceControl : ServiceControl
   {
      private ServiceControl userInterfaceService;
      private Thread startupThread;
      private readonly ProgramContext programContext;

      public UserInterfaceServiceControl(ProgramContext programContext) { this.programContext = programContext; }

      public bool Start(HostControl hostControl)
      {
         try
         {
            // Once the service has been built, a repeated Start is a no-op that reports success.
            if (this.userInterfaceService != null)
               return true;

            // The try only covers creating and starting the thread. An exception raised inside the
            // thread body never reaches the catch below.
            this.startupThread = new Thread(() =>
            {
               // The field is assigned before Start is called on it, so a concurrent Stop can
               // reach the service even while its startup is still running.
               this.userInterfaceService = ConstructUserInterface();
               this.userInterfaceService.Start(hostControl);
            });
            this.startupThread.Start();
         }
         catch (Exception)
         {
            // ignored
            return false;
         }
         return true;
      }

      public bool Stop(HostControl hostControl)
      {
         // The null-conditional call makes Stop a successful no-op when construction has not
         // finished or Start was never called.
         try { this.userInterfaceService?.Stop(hostControl); }
         catch (Exception)
         {
            // ignored
            return false;
         }
         return true;
      }
      /// <summary>
      /// Wires the service graph by hand, all sharing the context's logger. Providers are built
      /// first, then UserInterfaceService, then the manager over it, then the worker, and finally
      /// the UserInterface adapter that is returned. The uiProviderFactory and fileProtector
      /// instances are shared by both the service and the manager.
      /// </summary>
      public ServiceControl ConstructUserInterface()
      {
         // Factories
         IUiProviderFactory uiProviderFactory = new UserInterfaceProviderFactory(this.programContext.Logger);
         // Service features
         byte[] salt = {
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00,
            (byte)0x00
         };
         IDataSerializer serializer = new JsonSerializer();
         IProxyHelper<IAgentService> agentProxyHelper = new AgentProxyHelper<IAgentService>(this.programContext.Logger);
         // LocalMachine scope ties protected data to this machine rather than to one user account,
         // so it can be read back under whichever account runs the service.
         IFileProtector fileProtector = new ProtectedDataFileProtector(serializer, salt, DataProtectionScope.LocalMachine);
         IOverrideFactory overrideFactory = new UserInterfaceServiceOverrideFactory();
         // Overrides are resolved against the profile folder supplied by the program context.
         IOverrideProvider overrideProvider = new OverrideProvider(this.programContext.Logger, this.programContext.ProfileFolderProvider, overrideFactory);
         ICommunicationSecurityProvider agentCommunicationSecurityProvider = new CommunicationSecurityProvider(this.programContext.Logger);
         // Service core
         IUserInterfaceService userInterfaceService = new UserInterfaceService(this.programContext.Logger, agentProxyHelper, uiProviderFactory, fileProtector, overrideProvider, agentCommunicationSecurityProvider);
         IServiceManager serviceManager = new UserInterfaceServiceManager(userInterfaceService, uiProviderFactory, this.programContext.Logger, fileProtector);
         UserInterfaceWorker userInterfaceWorker = new UserInterfaceWorker(this.programContext.Logger, serviceManager);
         // Only this outer adapter is handed to the host; the host reaches the worker and manager
         // solely through it.
         ServiceControl serviceControl = new Startup.UserInterface(this.programContext.Logger, userInterfaceWorker);
         return serviceControl;
      }
   }
}
