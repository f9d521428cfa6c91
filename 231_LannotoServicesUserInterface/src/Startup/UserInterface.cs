/*
 * Adapts a worker to Topshelf's ServiceControl: Start and Stop forward to the worker. Any
 * exception is traced through the log provider and not rethrown. The trace label is built from
 * this type's name and the current method name.
 */
using System;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Workers;
using Topshelf;

namespace Lannoto.Services.UserInterface.Startup
{
   public class UserInterface : ServiceControl
   {
      private readonly ILogProvider logProvider;
      private readonly IWorker userInterfaceWorker;

      public UserInterface(ILogProvider logProvider, IWorker userInterfaceWorker)
      {
         // Both dependencies are required, so a null fails at construction rather than at the
         // first Start or Stop.
         if (logProvider == null)
            throw new ArgumentNullException("logProvider");
         if (userInterfaceWorker == null)
            throw new ArgumentNullException("userInterfaceWorker");

         this.logProvider = logProvider;
         this.userInterfaceWorker = userInterfaceWorker;
      }

      public bool Start(HostControl hostControl)
      {
         try
         {
            this.userInterfaceWorker.Start();
         }
         catch (Exception ex)
         {
            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
         }

         // Returns true even when the worker threw, so the host never sees a failed start from
         // here.
         return true;
      }
     
      public bool Stop(HostControl hostControl)
      {
         try
         {
            this.userInterfaceWorker.Stop();
         }
         catch (Exception ex)
         {
            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
         }

         return true;
      }
   }
}
