/*
 * Answers billing questions from the configuration store: whether a backup location pool is
 * primary or drive-rotation, and which supplied VM records the configuration no longer matches.
 * Each public method opens its own unit of work through GetConfigUow(true) and disposes it when
 * done. BackupLocationChanged reuses the caller's open unit of work instead of opening another.
 * SetPoolInfo catches every exception and reports false for both flags, while exceptions in
 * GetVmsNotConfigured are not caught here.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.History.StorageBilling.Helpers
{
   /// <summary>
   /// Contains all methods that use config services
   /// </summary>
   public class ConfigData
   {
      private readonly IConfig configProvider;

      private readonly ILogProvider logProvider;

      /// <summary>
      /// A null config provider is rejected at once; a null log provider is replaced by
      /// BlankLogProvider, so later Trace calls need no null checks.
      /// </summary>
      public ConfigData(IConfig configProvider, ILogProvider logProvider)
      {
         if(configProvider == null)
         {
            throw new ArgumentNullException(nameof(configProvider));
         }

         if(logProvider == null)
         {
            logProvider = new BlankLogProvider();
         }

         this.configProvider = configProvider;
         this.logProvider = logProvider;
      }

      /// <summary>
      /// Get Backup Location Pool information and set the referenced parameters.
      /// </summary>
      /// <param name="poolId"></param>
      /// <param name="isPrimaryLocation"></param>
      /// <param name="isDrvieRotation"></param>
      public void SetPoolInfo(string poolId, out bool isPrimaryLocation, out bool isDrvieRotation)
      {
         // Every path assigns both out parameters. An empty pool id, a successful lookup and any
         // exception each leave defined values; a failure is logged at trace level and reported as
         // false, false.
         try
         {
            if(string.IsNullOrEmpty(poolId))
            {
               logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Backup Location Pool ID is null or empty.");

               isPrimaryLocation = false;
               isDrvieRotation = false;

               return;
            }

            using(var uow = configProvider.GetConfigUow(true))
            {
               var pool = uow.BackupLocationPools.Get(poolId);
               isPrimaryLocation = pool.IsPrimary;
               isDrvieRotation = pool.IsDriveRotation();
            }
         }
         catch(Exception exception)
         {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Pool Information could not be retrieved. ", exception);

            isPrimaryLocation = false;
            isDrvieRotation = false;
         }
      }

      /// <summary>
      /// return a list of Vms not found in the Config
      /// </summary>
      /// <param name="vmList">Current List of VMs</param>
      /// <returns></returns>
      public List<BillingVirtualMachineDetails> GetVmsNotConfigured(List<BillingVirtualMachineDetails> vmList)
      {
         // Keeps input order and holds the caller's own record objects. An empty vmList yields an
         // empty list but still opens a unit of work.
         List<BillingVirtualMachineDetails> vmsNotConfigured = new List<BillingVirtualMachineDetails>();

         using(var uow = configProvider.GetConfigUow(true))
         {
            // Configured VMs are fetched once. Each input record is then matched by a linear
            // FirstOrDefault scan of VirtualMachineSystemId against VmId, so a duplicate
            // configured id resolves to the first entry.
            var configVms = uow.VirtualMachines.GetVmsBase(true);

            foreach(var vmCheck in vmList)
            {
               var vm = configVms.FirstOrDefault(v => v.VirtualMachineSystemId == vmCheck.VmId);
               if(vm != null)
               {
                  // A primary record is compared with the VM's single primary location id; any
                  // other record is compared with its list of secondary ids. Both comparisons
                  // ignore case, so pool "ABC" matches "abc".
                  if(vmCheck.IsPrimaryLocation)
                  {
                     //if the vm primary pool doesn't match the same primary pool in the config, then treat as not configured.
                     if(string.IsNullOrWhiteSpace(vm.PrimaryBackupLocationId) || !string.Equals(vm.PrimaryBackupLocationId, vmCheck.BackupLocationPoolId, StringComparison.OrdinalIgnoreCase))
                     {
                        vmsNotConfigured.Add(vmCheck);
                     }
                  }
                  else
                  {
                     //is the secondary pool located in the config
                     if(vm.SecondaryBackupLocationsIds == null || !vm.SecondaryBackupLocationsIds.Any(pool => string.Equals(pool, vmCheck.BackupLocationPoolId, StringComparison.OrdinalIgnoreCase)))
                     {
                        vmsNotConfigured.Add(vmCheck);
                     }
                     else if(vmCheck.IsDriveRotation && this.BackupLocationChanged(uow, vmCheck.BackupLocationPoolId, vmCheck.LocationPath))
                     {
                        // A drive-rotation secondary pool that is still configured still counts as
                        // not configured when the record's LocationPath matches none of that
                        // pool's locations.
                        vmsNotConfigured.Add(vmCheck);
                     }
                  }
               }
               else
               {
                  // VM id absent from the configuration.
                  vmsNotConfigured.Add(vmCheck);
               }
            }
         }
         return vmsNotConfigured;
      }

      /// <summary>
      /// Compares the path with each location's ToString() result, ignoring case. It returns true
      /// only when nothing matches; for example, a path missing from a two-location pool returns
      /// true.
      /// </summary>
      private bool BackupLocationChanged(IConfigUow uow, string vmCheckBackupLocationPoolId, string vmCheckBackupLocationPath)
      {
         var pool = uow.BackupLocationPools.Get(vmCheckBackupLocationPoolId);
         bool found = pool.BackupLocations.Exists(backupLocation => string.Equals(backupLocation.ToString(), vmCheckBackupLocationPath, StringComparison.OrdinalIgnoreCase));
         return !found;
      }
   }
}
