using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;

namespace Lannoto.Providers.HyperV.Utilities
{
  public class HyperVRestoreImport : Lannoto.Contracts.Interfaces.HyperV.IHyperVRestoreImport
  {
    private readonly ILogProvider logger;

    private void Log(string methodName, string message, Exception ex = null)
    {
      if (ex == null)
      {
        logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName, null), message);
      }
      else
      {
        logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName, null), message, ex);
      }
    }

    public HyperVRestoreImport(ILogProvider logProvider)
    {
      // A missing log provider is replaced by a blank one, so Log never has to check for null.
      this.logger = (logProvider ?? new Lannoto.Contracts.Interfaces.Logging.BlankLogProvider());
    }

    /// <summary>
    /// <para>Checks if result job completed successful. Otherwise tries to retrieve the error message.</para>
    /// </summary>
    /// <param name="scope">The managament scope the invoked method was performed.</param>
    /// <param name="outParams">The out paramater of the invoked method.</param>
    private void CheckResult(ManagementScope scope, ManagementBaseObject outParams)
    {
      var currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
      Log(currentMethodName, "Waiting for job completion...");

      int jobResult = -1;
      // Only a "job started" return value is waited on. Any other value falls through to the
      // direct-success check below.
      if ((uint)outParams["ReturnValue"] == WmiConstants.VmOperationJobstarted)
      {
        jobResult = Providers.HyperV.WmiBase.WaitForJobCompletion(outParams, scope);
        // A failed job throws here, so the success check below only ever sees jobResult of -1 (no
        // job was waited on) or 0.
        if (jobResult != 0) throw new Exception("WMI Job: failed with error code: " + jobResult.ToString());
      }

      Log(currentMethodName, "Job completed");
      // Success means either an immediate completed-with-no-error return or a waited job that
      // returned 0. Every other code throws with the raw return value.
      if ((uint)outParams["ReturnValue"] == WmiConstants.VmOperationJobCompletedWithNoError || jobResult == 0)
      {
        Log(currentMethodName, "Job completed successfully");
        return;
      }
      else
      {
        throw new Exception("WMI job failed to start: error " + (outParams["ReturnValue"] ?? "").ToString());
      }
    }

    /// <summary>
    /// Imports a virtual system definition with named disk paths creating a restorable state.
    /// It also allows additional manipulation of the import system by disabling any network cards
    /// or passing paths that should be relocated for the disks.
    /// </summary>
    /// <param name="vmSystemDefinitionFile">The existent and valid virtual system definition file with will be imported.</param>
    /// <param name="vmStateFile">Restored data</param>
    /// <param name="snapshotsFolder">
    /// The new folder where the virtual machine snapshots will be located. 
    /// If empty the hyper-v manager default will be used for each drive disk snapshot folder.
    /// </param>
    /// <param name="configurationDirectory">The new location for the virtual machine configuration as well.</param>
    /// <param name="virtualDisks">
    /// Collection containing the new location paths of the disks (values) 
    /// and their original paths as registered in the vitual system definition file. 
    /// If a disk path is not included in the collection the removed from the newly created planned system.
    /// </param>
    /// <param name="disableNic">Flag used to disable restored vm's Network Card</param>
    /// <param name="skipValidatePlannedSystem">
    /// <para>
    /// A flag that controls if the Validation stage of the restore is skipped or not.
    /// If the Validation stage is performed The described (via the .vmcx) uuid of the VM being restored
    /// is checked against the uuid of any existing VM (installed on the host Hyper-V Server).
    /// If match is found the restore operation will fail.  
    /// </para></param>
    /// <param name="realizedName">Output: the name of the restored VM</param>
    /// <param name="realizedGuid">Output: the id of the restored VM</param>
    public bool ImportVirtualSystemDefinition(
      string vmSystemDefinitionFile,
      string vmStateFile,
      string snapshotsFolder,
      string configurationDirectory,
      string vmName,
      Dictionary<string, string> virtualDisks,
      bool disableNic,
      bool skipValidatePlannedSystem,
      out string realizedName,
      out string realizedGuid)
    {
      realizedName = null;
      realizedGuid = null;

      var currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
      Log(currentMethodName, "Entered method - Importing virtual system definition");

      if (string.IsNullOrEmpty(vmSystemDefinitionFile))
      {
        throw new ArgumentNullException("vmSystemDefinitionFile");
      }

      // Any non-empty snapshotsFolder is rejected, because the import below always passes an empty
      // SnapshotFolder. Snapshot data is instead placed under configurationDirectory by
      // ModifySystemData.
      if (!string.IsNullOrEmpty(snapshotsFolder))
        throw new ArgumentException("snapshotsFolder");

      if (string.IsNullOrEmpty(configurationDirectory))
      {
        throw new ArgumentNullException("configurationDirectory");
      }

      ManagementObject virtualSystemService = null;
      ManagementObject plannedSystem = null;
      ManagementObject realizedSystem = null;

      try
      {
        int nDiskRestored = 0;

        virtualSystemService = Providers.HyperV.WmiBase.GetServiceObject(
          new ManagementScope(WmiConstants.ManagementScopeRootVirt2, null),
          WmiConstants.ManagementObjectVirtualSystemManagementService);

        plannedSystem = PerformImportSystemDefinition(virtualSystemService, vmSystemDefinitionFile);

        // Imported snapshots whose type contains "missing" are destroyed before the disks are
        // repathed. Otherwise they would stay attached to the planned system during validation and
        // realization.
        CleanUpPlannedSystemSnapShots(plannedSystem);

        // Physical disk drives are removed before virtual disks are repathed. These drives point
        // at host hardware and are not carried by the restored files.
        RemovePlannedSystemPhysicalDisks(virtualSystemService, plannedSystem);

        Log(currentMethodName, "Modifying Virtual Disk Paths");
        nDiskRestored += ModifyPlannedSystemVirtualDisksPaths(virtualSystemService, plannedSystem, virtualDisks);
        Log(currentMethodName, "Virtual Disk Paths Modified");

        // Every dictionary entry must be matched by exactly one disk in the planned system.
        // Example: three entries but only two matching disks gives 2 != 3 and aborts before the
        // name, folders or realization are touched. Duplicate disks with the same path would each
        // count, so the count can also exceed the dictionary size.
        if (nDiskRestored != virtualDisks.Count)
        {
          Log(currentMethodName, $"{nDiskRestored} disks where found but {virtualDisks.Count} had to be substituted");
          throw new Exception("ALTERR_HYPERVRESTOREIMPORT_001" + "|^|" +
              nDiskRestored.ToString() + "|^|" + virtualDisks.Count.ToString());
        }
        // Name and folders are changed only after the disk count check passes, so a disk mismatch
        // leaves these settings untouched.
        ModifySystemData(virtualSystemService, plannedSystem, configurationDirectory, vmName, vmStateFile);

        if (disableNic)
        {
          DisableVmNetworkCards(plannedSystem);
        }
        else
        {
          Log(currentMethodName, "Disable NIC Cards not required");
        }

        if (skipValidatePlannedSystem)
        {
          Log(currentMethodName, "Skipping validate planned system");
        }
        else
        {
          ValidatePlannedSystem(virtualSystemService, plannedSystem);
        }

        // Realization turns the planned system into a real machine. It runs after every change,
        // because the changes are made on the planned definition.
        RealizeVirtualSystem(plannedSystem, out realizedSystem);
        if (realizedSystem != null)
        {
          string vmNameReal = realizedSystem["ElementName"].ToString();
          string vmGuid = realizedSystem["Name"].ToString();

          realizedName = vmNameReal;
          realizedGuid = vmGuid;

          Log(currentMethodName, "Virtual Machine Realized " + vmNameReal + " :: " + vmGuid);

          // We cleanup the .vmcx too now, otherwise it is left with a bunch of hanging network adapter 
          // entries which freaks out Hyper-V when trying to export that VM later (Exception:
          // InvalidNetworkSettingErrorMessage: Unable to export virtual machine because it contains
          // one or more network adapters that belong to an older version of Hyper-V.)
          CleanupConfigFiles(vmSystemDefinitionFile);
        }
        else
        {
          Log(currentMethodName, "Virtual Machine Realized");
        }

        return true;
      }
      catch (Exception ex)
      {
        Log(currentMethodName, "Exception while processing restore import", ex);
        throw;
      }
      finally
      {
        // Disposal runs on success and on failure. The realized system is released here even
        // though its name and id were already copied into the out parameters.
        realizedSystem?.Dispose();
        plannedSystem?.Dispose();
        virtualSystemService?.Dispose();

        Log(currentMethodName, "Restore Import Finished");
      }
    }

    private void RemovePlannedSystemPhysicalDisks(ManagementObject virtualSystemService, ManagementObject plannedSystem)
    {
      using (ManagementObjectCollection settings =
            plannedSystem.GetRelated(
                        WmiConstants.ManagementObjectMsvmVirtualSystemSettingData,
                        WmiConstants.ManagementObjectMsvmSettingsDefineState,
                        null, null, null, null, false, null))
      {
        // First() throws when the planned system has no settings data, which aborts the import.
        using (ManagementObject settingData = settings.Cast<ManagementObject>().First())
        {
          using (ManagementObjectCollection resourceAllocations =
                settingData.GetRelated("Msvm_ResourceAllocationSettingData"))
          {
            foreach (ManagementBaseObject resourceAllocationSetting in resourceAllocations)
            {
              // ResourceSubType may be null. The null-conditional keeps such entries as
              // non-matching instead of throwing.
              var raValue = resourceAllocationSetting.Properties["ResourceSubType"].Value?.ToString();
              if (string.Equals("Microsoft:Hyper-V:Physical Disk Drive", raValue))
              {
                Log(MethodBase.GetCurrentMethod().Name, "Removing 'Microsoft:Hyper-V:Physical Disk Drive'");
                RemoveVirtualSystemSettingsPhysicalDiskWmi(virtualSystemService, resourceAllocationSetting);
                Log(MethodBase.GetCurrentMethod().Name, $"Removed");
              }
            }
          }
        }
      }
    }

    private void RemoveVirtualSystemSettingsPhysicalDiskWmi(
      ManagementObject virtualSystemService,
      ManagementBaseObject resourceAllocationSetting
      )
    {
      var currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

      using (ManagementBaseObject serviceParameters = virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodRemoveResourceSettings))
      {
        serviceParameters["ResourceSettings"] = new ManagementBaseObject[] { resourceAllocationSetting };

        Log(currentMethodName, "Invoking RemoveResourceSettings");
        using (ManagementBaseObject outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodRemoveResourceSettings, serviceParameters, null))
        {
          Log(currentMethodName, "RemoveResourceSettings Invoked");
          if (outParams == null) { throw new ArgumentNullException("outParams"); }
          CheckResult(virtualSystemService.Scope, outParams);

          Log(currentMethodName, $"Physical Disk removed successfully");
        }
      }
    }

    /// <summary>
    /// Performs the import virtual system definition process.
    /// </summary>
    /// <param name="virtualSystemService">The virtual systems wmi management service object.</param>
    /// <param name="vmSystemDefinitionFile">The .vmcx file path to be imported.</param>
    /// <returns>The created planned system (represented as .vmcx)</returns>
    private ManagementObject PerformImportSystemDefinition(
      ManagementObject virtualSystemService,
      string vmSystemDefinitionFile)
    {
      var currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
      Log(currentMethodName, "Starting PerformImportSystemDefinition");
      try
      {
        using (ManagementBaseObject serviceParameters =
                    virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodImportSystemDefinition))
        {
          serviceParameters["SystemDefinitionFile"] = vmSystemDefinitionFile;
          serviceParameters["SnapshotFolder"] = "";
          // A new system identifier is requested so the imported machine does not reuse the id
          // stored in the definition file.
          serviceParameters["GenerateNewSystemIdentifier"] = true;

          Log(currentMethodName, "Invoking import method");
          using (ManagementBaseObject outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodImportSystemDefinition,
                                                                                        serviceParameters, null))
          {
            Log(currentMethodName, "Import method invoked");
            if (outParams == null) { throw new ArgumentNullException("outParams"); }
            CheckResult(virtualSystemService.Scope, outParams);
            Log(currentMethodName, "Result for ImportSystemDefinition checked");

            // The ImportedSystem output is a WMI object path, and the planned system is bound from
            // that path.
            var ics = new ManagementObject(outParams["ImportedSystem"] as string);

            Log(currentMethodName, "Completed PerformImportSystemDefinition");

            return ics;
          }
        }
      }
      catch (Exception ex)
      {
        Log(currentMethodName, "PerformImportSystemDefinition Error:", ex);
        throw;
      }
    }

    private void CleanUpPlannedSystemSnapShots(ManagementObject plannedSystem)
    {
      var currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
      try
      {
        Log(currentMethodName, "Cleanup Planned System Snapshots");

        // Backslashes and single quotes are escaped so the identifier can sit inside a quoted WQL
        // literal. For example, a\b becomes a\\b.
        var systemName = plannedSystem["Name"].ToString().Replace("\\", "\\\\").Replace("'", "\\'");
        var query = $@"SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier = '{systemName}'";

        var selectQuery = new SelectQuery(query);

        using (var savedVMSearcher = new ManagementObjectSearcher(plannedSystem.Scope, selectQuery))
        {
          var savedVMs = savedVMSearcher.Get().Cast<ManagementObject>();
          Log(currentMethodName, "Got Snapshots");
          foreach (var savedVM in savedVMs)
          {
            var svmId = savedVM["InstanceID"].ToString();
            Log(currentMethodName, "Analysing snapshot: " + svmId);
            var vType = savedVM["VirtualSystemType"].ToString();
            Log(currentMethodName, "Virtual System Type: " + vType);
            // The match ignores case, so both "Missing" and "missing" in the system type mark a
            // snapshot for deletion.
            if (vType.ToLower().Contains("missing"))
            {
              Log(currentMethodName, "Snapshot Delete Required");
              using (var snapshotService =
                  Providers.HyperV.WmiBase.GetServiceObject(plannedSystem.Scope, "Msvm_VirtualSystemSnapshotService"))
              {
                using (ManagementBaseObject serviceParameters =
                        snapshotService.GetMethodParameters(WmiConstants.ManagementMethodDestroySnapshot))
                {
                  serviceParameters["AffectedSnapshot"] = savedVM;

                  Log(currentMethodName, "Invoking DestroySnapshot");
                  using (ManagementBaseObject outParams = snapshotService.InvokeMethod(
                                      WmiConstants.ManagementMethodDestroySnapshot, serviceParameters, null))
                  {
                    Log(currentMethodName, "DestroySnaphsot Invoked");
                    if (outParams == null) { throw new ArgumentNullException("outParams"); }
                    CheckResult(plannedSystem.Scope, outParams);
                  }
                }
              }
              Log(currentMethodName, "Snapshot Deleted");
            }
          }
        }
        Log(currentMethodName, "Cleanup Planned System Snapshots Done");
      }
      catch (Exception ex)
      {
        Log(currentMethodName, "Cleanup Planned System Snapshots Error:", ex);
        throw;
      }
    }

    private void CleanupConfigFiles(string oldVmcxPath)
    {
      var currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
      Log(currentMethodName, "Starting Cleanup Config Files");
      try
      {
        if (string.IsNullOrEmpty(oldVmcxPath))
        {
          throw new ArgumentException("oldVmcxPath");
        }

        if (Lannoto.Base.IO.FileOp.Exists(oldVmcxPath))
        {
          Lannoto.Base.IO.FileOp.SafeDelete(oldVmcxPath, true);
          Log(currentMethodName, "Removed: " + oldVmcxPath);
        }
        else
        {
          Log(currentMethodName, "Skipping cleanup: Path not found: " + oldVmcxPath);
        }

        string sExtension = Paths.GetExtension(oldVmcxPath);
        // The companion runtime state file shares the definition's name. For example, vm.vmcx
        // becomes vm.vmrs. Replace changes every occurrence of the extension text in the path, not
        // only the trailing one.
        string vmrsPath = oldVmcxPath.Replace("." + sExtension, ".vmrs");
        if (Lannoto.Base.IO.FileOp.Exists(vmrsPath))
        {
          Lannoto.Base.IO.FileOp.SafeDelete(vmrsPath, true);
          Log(currentMethodName, "Removed: " + vmrsPath);
        }
        else
        {
          Log(currentMethodName, "Skipping cleanup: Path not found: " + vmrsPath);
        }
        Log(currentMethodName, "Cleanup Config Files complete");
      }
      catch (Exception ex)
      {
        Log(currentMethodName, "Cleanup Config Files Error: ", ex);
        throw;
      }
    }

    private void ModifySystemData(
      ManagementObject virtualSystemService,
      ManagementObject plannedSystem,
      string configurationFolder,
      string vmName,
      string vmStateFile
      )
    {
      Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Updating Virtual Machine System Data");
      if (virtualSystemService == null) { throw new ArgumentNullException("virtualSystemService"); }
      if (plannedSystem == null) { throw new ArgumentNullException("plannedSystem"); }

      // wmi service
      ManagementScope scope = new ManagementScope(WmiConstants.ManagementScopeRootVirt2);

      ManagementBaseObject serviceParameters = null;
      ManagementBaseObject outParams = null;
      ManagementObjectCollection settings = null;

      try
      {
        // get the settings
        settings = plannedSystem.GetRelated(WmiConstants.ManagementObjectMsvmVirtualSystemSettingData,
                                               WmiConstants.ManagementObjectMsvmSettingsDefineState,
                                               null, null, "SettingData", "ManagedElement", false, null);

        var settingData = settings.Cast<ManagementObject>().First();
        // First() already throws on an empty collection, so this null check only guards a null
        // element.
        if (settingData == null)
        {
          Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "vmSetData is null");
          throw new Exception("ALTERR_HYPERVRESTOREIMPORT_002");
        }
        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "vmSetData OK");
        // An empty existing name aborts the update, even though the name is overwritten just
        // below.
        if (string.IsNullOrEmpty(settingData["ElementName"] as string))
        {
          Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Virtual Machine Name is empty");
          throw new Exception("ALTERR_HYPERVRESTOREIMPORT_003");
        }


        // The guest state paths are set only when a state file is given. Otherwise the imported
        // values are kept.
        if (!string.IsNullOrEmpty(vmStateFile))
        {
          settingData["GuestStateFile"] = vmStateFile;
          settingData["GuestStateDataRoot"] = Lannoto.Base.IO.Paths.GetDirectoryName(vmStateFile);
        }

        // vmName is written as given, and null or empty is not checked here.
        settingData["ElementName"] = vmName;

        settingData["SnapshotDataRoot"] = configurationFolder;
        settingData["ConfigurationDataRoot"] = configurationFolder;
        settingData["SwapFileDataRoot"] = configurationFolder;

        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Virtual Machine Data Update Set");

        // create the settings data

        serviceParameters = virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodModifySystemSettings);
        // ModifySystemSettings takes the settings as embedded DTD 2.0 text, not as an object
        // reference.
        serviceParameters[WmiConstants.ParameterSystemSettings] = settingData.GetText(TextFormat.WmiDtd20);

        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Invoking ModifySystemSettings");
        outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodModifySystemSettings,
                                                           serviceParameters,
                                                           null);
        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "ModifySystemSettings method invoked");

        if (outParams == null) { throw new ArgumentNullException("outParams"); }
        CheckResult(scope, outParams);

        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Virtual Machine System Data Update Completed");
      }
      catch (Exception ex)
      {
        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error during update virtual machine system data: ", ex);
        throw;
      }
      finally
      {
        serviceParameters?.Dispose();
        outParams?.Dispose();
        settings?.Dispose();
      }
    }

    /// <summary>
    /// Modifies aspects of the current virtual machines's virtual drives that is is currently configured with using the new supplied paths
    /// as provided in a dictionary whose keys are the path the machine originally knows about and whose value is the new path that machine
    /// should be configured with.  This is how backup files are re-pathed from storage locations unknown to the current running machine to a
    /// currently known storage location.
    /// </summary>
    /// <param name="virtualSystemService">The ManagementObject representation of the Msvm_VirtualSystemManagementService associated with this machine</param>
    /// <param name="plannedSystem">The ManagementObject representation of the current machine being ran on to perform the restore</param>
    /// <param name="virtualDisksPaths">
    /// Collection containing the new location paths of the disks (values) 
    /// and their original paths as registered in the vitual system definition file. 
    /// If a disk path is not included in the collection the removed from the newly created planned system.
    /// </param>
    /// <returns>The amount of restored disks</returns>
    private int ModifyPlannedSystemVirtualDisksPaths(ManagementObject virtualSystemService, ManagementObject plannedSystem, Dictionary<string, string> virtualDisksPaths)
    {
      using (ManagementObjectCollection settings =
                  plannedSystem.GetRelated(
                      WmiConstants.ManagementObjectMsvmVirtualSystemSettingData,
                      WmiConstants.ManagementObjectMsvmSettingsDefineState,
                      null, null, null, null, false, null))
      {
        using (ManagementObject settingData = settings.Cast<ManagementObject>().First())
        {
          return ModifyVirtualSystemSettingsVirtualDiskPaths(virtualSystemService, settingData, virtualDisksPaths);
        }
      }
    }

    /// <summary>
    /// Modifies aspects of the current virtual machines's virtual drives that is is currently configured with using the new supplied paths
    /// as provided in a dictionary whose keys are the path the machine originally knows about and whose value is the new path that machine
    /// should be configured with.  This is how backup files are re-pathed from storage locations unknown to the current running machine to a
    /// currently known storage location.
    /// </summary>
    /// <param name="virtualSystemService">The ManagementObject representation of the Msvm_VirtualSystemManagementService associated with this machine</param>
    /// <param name="virtualSystemSettings">The ManagementObject representation of the current machine being ran on to perform the restore</param>
    /// <param name="virtualDisksPaths">
    /// Collection containing the new location paths of the disks (values) 
    /// and their original paths as registered in the vitual system definition file. 
    /// If a disk path is not included in the collection the removed from the newly created planned system.
    /// </param>
    /// <returns>The amount of restored disks</returns>
    private int ModifyVirtualSystemSettingsVirtualDiskPaths(
      ManagementObject virtualSystemService,
      ManagementObject virtualSystemSettings,
      Dictionary<string, string> virtualDisksPaths
      )
    {
      Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Starting Modify Virtual System Settings Virtual Disk Paths");

      try
      {
        var restoreDisksCount = 0;
        using (ManagementObjectCollection storages =
          virtualSystemSettings.GetRelated(
            WmiConstants.ManagementObjectMsvmStorageAllocationSettingData,
            "Msvm_VirtualSystemSettingDataComponent"))
        {
          foreach (ManagementBaseObject storageAllocationSetting in storages)
          {
            // Storage entries without a HostResource array cannot be matched or removed, so they
            // are left as imported.
            var hostResource = storageAllocationSetting.Properties["HostResource"].Value as string[];
            if (hostResource == null)
            {
              Log(MethodBase.GetCurrentMethod().Name, $"No storage allocation settings, skipping {storageAllocationSetting["InstanceID"]}");
              continue;
            }
            Log(MethodBase.GetCurrentMethod().Name, "Host resource: " + hostResource[0]);

            // Skip changing paths for pass through disks as we dont backup them anyways and changing
            // the paths causes restore errors
            if (SourceFileTypes.IsPassthroughDisk(hostResource[0]))
            {
              Log(MethodBase.GetCurrentMethod().Name, $"Skipping pass through disk: {hostResource[0]}");
              continue;
            }

            var virtualDiskToRestore = virtualDisksPaths.FirstOrDefault(
              v => v.Key.Equals(hostResource[0], StringComparison.OrdinalIgnoreCase));
            // A KeyValuePair that equals default means no dictionary key matched, since
            // FirstOrDefault returns default(KeyValuePair) on no match. Keys are compared
            // case-insensitively against the first host resource only, so a disk listed under a
            // differently spelled path is removed, not repathed. If two keys differ only by case,
            // the first one enumerated wins.
            if (!virtualDiskToRestore.Equals(default(KeyValuePair<string, string>)))
            {
              var vDiskTarget = virtualDiskToRestore.Value;
              restoreDisksCount++;
              Log(MethodBase.GetCurrentMethod().Name, "Modifying: " + hostResource[0] + " to: " + vDiskTarget);
              ModifyVirtualSystemSettingsVirtualDiskPathWmi(virtualSystemService, storageAllocationSetting, vDiskTarget);
              Log(MethodBase.GetCurrentMethod().Name, "Modified: " + hostResource[0] + " to:  " + vDiskTarget);
            }
            else
            {
              Log(MethodBase.GetCurrentMethod().Name, "Removing " + hostResource[0]);
              // Disks with no replacement path are removed from the planned system rather than
              // left pointing at the backed-up location.
              RemoveVirtualSystemSettingsVirtualDiskPathWmi(virtualSystemService, storageAllocationSetting, hostResource[0]);
              Log(MethodBase.GetCurrentMethod().Name, "Removed  " + hostResource[0]);
            }
          }

          Log(MethodBase.GetCurrentMethod().Name, $"{restoreDisksCount} Virtual Disk Paths Modified Successfully");
          return restoreDisksCount;
        }
      }
      catch (Exception ex)
      {
        Log(MethodBase.GetCurrentMethod().Name, "Virtual Disk Paths Modify error: ", ex);
        throw;
      }
    }

    /// <summary>
    /// Important WMI specific work is performed here in representing the new path the current virtual machine should look for the disk
    /// at.  As we are restoring a disk that this machine is not(has not?) been configured for before we aren't currently referencing
    /// a path that actually exists so we are fibbing about where that path currently exists but really meaning which disk the path refers
    /// on the currently running machines perspective.  This is how restore operation is able to reference old machine backups in yet
    /// currently unknown storage locations so in other words this function is what makes the whole restore operation possible.
    /// </summary>
    /// <param name="virtualSystemService">The ManagementObject representation of the Msvm_VirtualSystemManagementService associated with this machine</param>
    /// <param name="storageAllocationSetting">The ManagementObject representation of the virtual disk we are configuring with a new path.</param>
    /// <param name="newVirtualDiskPath">The string representation of the new path to this virtual disk that the machine is being restored with.</param>
    private void ModifyVirtualSystemSettingsVirtualDiskPathWmi(
      ManagementObject virtualSystemService,
      ManagementBaseObject storageAllocationSetting,
      string newVirtualDiskPath
      )
    {
      var currentMethod = System.Reflection.MethodBase.GetCurrentMethod().Name;
      if (string.IsNullOrEmpty(newVirtualDiskPath))
        throw new ArgumentException("newVirtualDiskPath");

      var currentHostResources = storageAllocationSetting.Properties["HostResource"].Value as string[];
      if (currentHostResources == null)
      {
        Log(currentMethod, $"No storage allocation setting was found for, {storageAllocationSetting["InstanceID"]}");
        throw new ArgumentException("HostResource");
      }
      // Only the first host resource is replaced. The array is then written back so the change
      // reaches the embedded text.
      currentHostResources[0] = newVirtualDiskPath;
      storageAllocationSetting["HostResource"] = currentHostResources;

      // The text is taken after HostResource is updated, so the modify call carries the new path.
      var currentText = storageAllocationSetting.GetText(TextFormat.WmiDtd20);
      Log(currentMethod, "Updated new path parameter");
      using (ManagementBaseObject serviceParameters = virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodModifyResourceSettings))
      {
        Log(currentMethod, $"Invoking method {WmiConstants.ManagementMethodModifyResourceSettings}");
        serviceParameters["ResourceSettings"] = new string[] { currentText };

        using (ManagementBaseObject outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodModifyResourceSettings, serviceParameters, null))
        {
          Log(currentMethod, $"Method {WmiConstants.ManagementMethodModifyResourceSettings} Invoked");
          if (outParams == null) { throw new ArgumentNullException("outParams"); }

          CheckResult(virtualSystemService.Scope, outParams);
          Log(currentMethod, $"Result checked successfully: {newVirtualDiskPath}");
        }
      }
    }

    private void RemoveVirtualSystemSettingsVirtualDiskPathWmi(ManagementObject virtualSystemService, ManagementBaseObject storageAllocationSetting, string backupDiskPath)
    {
      var currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

      using (ManagementBaseObject serviceParameters = virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodRemoveResourceSettings))
      {
        serviceParameters["ResourceSettings"] = new ManagementBaseObject[] { storageAllocationSetting };

        Log(currentMethodName, $"Invoking RemoveResourceSettings");
        using (ManagementBaseObject outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodRemoveResourceSettings, serviceParameters, null))
        {
          Log(currentMethodName, $"RemoveResourceSettings Invoked");
          if (outParams == null) { throw new ArgumentNullException("outParams"); }
          CheckResult(virtualSystemService.Scope, outParams);

          Log(currentMethodName, $"Disk Path removed successfully");
        }
      }

      // For Hyper-V disk files, the drive that holds the disk (its Parent) is also removed, so no
      // empty drive is left behind.
      if (SourceFileTypes.IsFileHyperVDisk(backupDiskPath))
      {
        Log(currentMethodName, "Removing parent disk drive");
        using (ManagementBaseObject serviceParameters = virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodRemoveResourceSettings))
        {
          serviceParameters["ResourceSettings"] = new object[] { storageAllocationSetting.Properties["Parent"].Value as object };

          Log(currentMethodName, $"Invoking second RemoveResourceSettings");
          using (ManagementBaseObject outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodRemoveResourceSettings, serviceParameters, null))
          {
            Log(currentMethodName, $"Second RemoveResourceSettings Invoked");
            if (outParams == null) { throw new ArgumentNullException("outParams"); }
            CheckResult(virtualSystemService.Scope, outParams);

            Log(currentMethodName, $"Parent Disk drive removed successfully");
          }
        }
      }
    }

    private void RealizeVirtualSystem(ManagementObject plannedSystem, out ManagementObject realizedSystem)
    {
      var method = System.Reflection.MethodBase.GetCurrentMethod().Name;
      Log(method, "Starting Realize Virtual System");

      if (plannedSystem == null) { throw new ArgumentNullException("plannedSystem"); }

      // vm virtual system service
      ManagementObject virtualSystemService = null;
      ManagementBaseObject serviceParameters = null;
      ManagementBaseObject outParams = null;

      try
      {
        // wmi
        ManagementScope scope = new ManagementScope(WmiConstants.ManagementScopeRootVirt2);
        virtualSystemService = Providers.HyperV.WmiBase.GetServiceObject(scope, WmiConstants.ManagementObjectVirtualSystemManagementService);

        serviceParameters = virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodRealizePlannedsystem);
        // The planned system object itself is passed here, while validation passes its path.
        serviceParameters[WmiConstants.ParameterPlannedSystem] = plannedSystem;

        Log(method, $"Invoking {WmiConstants.ManagementMethodRealizePlannedsystem}");
        outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodRealizePlannedsystem,
                                                           serviceParameters,
                                                           null);
        Log(method, $"{WmiConstants.ManagementMethodRealizePlannedsystem} Invoked");
        if (outParams == null) { throw new ArgumentNullException("outParams"); }

        CheckResult(scope, outParams);

        // get the realized virtual system
        using (var jobPath = new ManagementObject(outParams[WmiConstants.ParameterJob] as string))
        {
          using (ManagementObjectCollection relatedVMs =
            jobPath.GetRelated(WmiConstants.ManagementObjectMsvmComputerSystem,
                                 WmiConstants.ManagementObjectMsvmAffectedJobElement))
          {
            // get the result
            realizedSystem = relatedVMs.Cast<ManagementObject>().First();
          }
        }
        Log(method, "Virtual System Realize Success");
      }

      catch (Exception ex)
      {
        Log(method, "Error occured during realize virtual system: ", ex);
        throw;
      }
      finally
      {
        virtualSystemService?.Dispose();
        serviceParameters?.Dispose();
        outParams?.Dispose();
        Log(method, $"Realize Virtual System Done");
      }
    }

    private void DeleteVmNetworkCards(ManagementObject targetVm)
    {
      var currentMethod = System.Reflection.MethodBase.GetCurrentMethod().Name;
      Log(currentMethod, $"Entered method - remove vm network cards: {targetVm["ElementName"]}");
      try
      {
        using (ManagementObjectCollection settings = targetVm.GetRelated(
          WmiConstants.ManagementObjectMsvmVirtualSystemSettingData,
          WmiConstants.ManagementObjectMsvmSettingsDefineState,
          null, null, "SettingData", "ManagedElement", false, null))
        {
          using (ManagementObject vmSettingData = settings.Cast<ManagementObject>().First())
          {
            var networkAdapters = new List<ManagementObject>();

            Log(currentMethod, "Getting Network Adapters");
            using (ManagementObjectCollection nacsEnu = vmSettingData.GetRelated("Msvm_SyntheticEthernetPortSettingData"))
            {
              var nacs = nacsEnu.Cast<ManagementObject>().Where(o => o["ElementName"].ToString().Equals("Network Adapter", StringComparison.InvariantCultureIgnoreCase)).ToList();
              foreach (var nac in nacs)
              {
                string iId = nac["InstanceID"].ToString();
                var parent = nac["Parent"];
                Log(currentMethod, $"Removing NETWORK ADAPTER: {iId} :: Parent: {parent}");
              }
              networkAdapters.AddRange(nacs);
              Log(currentMethod, $"Got {nacs.Count()} Network Adapters");
            }

            Log(currentMethod, "Getting Legacy Network Adapters");
            using (ManagementObjectCollection nacsEnu = vmSettingData.GetRelated("Msvm_EmulatedEthernetPortSettingData"))
            {
              var nacs = nacsEnu.Cast<ManagementObject>().Where(o => o["ElementName"].ToString().Equals("Legacy Network Adapter", StringComparison.InvariantCultureIgnoreCase)).ToList();
              foreach (var nac in nacs)
              {
                string iId = nac["InstanceID"].ToString();
                var parent = nac["Parent"];
                Log(currentMethod, $"Removing LEGACY NETWORK ADAPTER: {iId} :: Parent: {parent}");
              }
              networkAdapters.AddRange(nacs);
              Log(currentMethod, $"Got {nacs.Count()} Legacy Network Adapters");
            }

            using (ManagementObject serviceObject = Providers.HyperV.WmiBase.GetServiceObject(targetVm.Scope, WmiConstants.ManagementObjectVirtualSystemManagementService))
            {
              using (ManagementBaseObject serviceParameters = serviceObject.GetMethodParameters(WmiConstants.ManagementMethodRemoveResourceSettings))
              {
                // All adapters are removed in one call. An empty list still invokes the method.
                serviceParameters[WmiConstants.ParameterResourceSettings] = networkAdapters.ToArray();

                Log(currentMethod, "Invoking RemoveResourceSettings");
                using (ManagementBaseObject outParams = serviceObject.InvokeMethod(WmiConstants.ManagementMethodRemoveResourceSettings, serviceParameters, null))
                {
                  Log(currentMethod, "RemoveResourceSettings Invoked");
                  if (outParams == null) { throw new ArgumentNullException("outParams"); }
                  Providers.HyperV.WmiBase.ValidateOutput(outParams, targetVm.Scope);
                  Log(currentMethod, "NIC cards removed");
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log(currentMethod, "Error occured during NIC card remove", ex);
        // Any failure is rethrown under a fixed error code, with the original exception kept as
        // the inner exception.
        throw new Exception("ALTERR_HYPERVRESTOREIMPORT_006", ex);
      }
    }

    private void DisableVmNetworkCards(ManagementObject targetVm)
    {
      var currentMethod = System.Reflection.MethodBase.GetCurrentMethod().Name;
      Log(currentMethod, $"Entered method - disable vm network cards: {targetVm["ElementName"]}");
      try
      {
        using (ManagementObjectCollection vmSettingsEnu = targetVm.GetRelated(WmiConstants.ManagementObjectMsvmVirtualSystemSettingData,
                                               WmiConstants.ManagementObjectMsvmSettingsDefineState,
                                               null, null, "SettingData", "ManagedElement", false, null))
        {
          using (ManagementObject vmSetData = vmSettingsEnu.Cast<ManagementObject>().First())
          {
            var networkAdapters = new List<ManagementObject>();
            Log(currentMethod, "Getting Network Adapters");
            //get network adapters
            using (ManagementObjectCollection nacsEnu = vmSetData.GetRelated("Msvm_EthernetPortAllocationSettingData"))
            {
              foreach (ManagementObject adapter in nacsEnu.Cast<ManagementObject>())
              {
                if (ProcessNetworkAdaptorToDisable(adapter))
                {
                  networkAdapters.Add(adapter);
                }
              }
              Log(currentMethod, $"Got {networkAdapters.Count} Network Adapters to disable");
            }

            // The modify call is skipped when nothing needs disabling.
            if (networkAdapters.Count > 0)
            {
              using (ManagementObject serviceObject = Providers.HyperV.WmiBase.GetServiceObject(targetVm.Scope, WmiConstants.ManagementObjectVirtualSystemManagementService))
              {
                using (ManagementBaseObject serviceParameters = serviceObject.GetMethodParameters(WmiConstants.ManagementMethodModifyResourceSettings))
                {
                  serviceParameters[WmiConstants.ParameterResourceSettings] = networkAdapters.ConvertAll(c => c.GetText(TextFormat.WmiDtd20)).ToArray();

                  Log(currentMethod, "Invoking ModifyResourceSettings");
                  using (ManagementBaseObject outParams = serviceObject.InvokeMethod(WmiConstants.ManagementMethodModifyResourceSettings, serviceParameters, null))
                  {
                    Log(currentMethod, "ModifyResourceSettings Invoked");
                    if (outParams == null) { throw new ArgumentNullException("outParams"); }
                    Providers.HyperV.WmiBase.ValidateOutput(outParams, targetVm.Scope);
                    Log(currentMethod, "NIC cards disabled");
                  }
                }
              }
            }
          }
        }
        Log(currentMethod, "Disable vm network cards complete");
      }
      catch (Exception ex)
      {
        Log(currentMethod, "Error occured during NIC card disable", ex);
        // Any failure is rethrown under a fixed error code, with the original exception kept as
        // the inner exception.
        throw new Exception("ALTERR_HYPERVRESTOREIMPORT_005", ex);
      }
    }

    private bool ProcessNetworkAdaptorToDisable(ManagementObject adapter)
    {
      var currentMethod = System.Reflection.MethodBase.GetCurrentMethod().Name;
      var parentStr = adapter["Parent"] as string;
      var parent = parentStr == null ? null : new ManagementObject(parentStr);
      LogNetworkAdapterData(adapter, parent);
      string iId = adapter["InstanceID"].ToString();
      object eName = adapter["ElementName"];
      string eStatus = adapter["EnabledState"].ToString().Trim();
      // Only adapters in state 2 are changed. Any other state is logged and left as it is.
      if (eStatus.Equals("2")) // Enabled
      {
        Log(currentMethod, $"DISABLING NETWORK ADAPTER: {iId} :: ElementName: {eName} :: EnabledState: {eStatus}");
        // Adapters whose parent path is missing cannot be classified and are kept enabled.
        if (parent == null)
        {
          Log(currentMethod, "Adapter has no parent. Skipping disable");
        }
        else
        {
          var parentClassName = parent.ClassPath.ClassName;
          if (parentClassName.Equals("Msvm_SyntheticEthernetPortSettingData", StringComparison.InvariantCultureIgnoreCase) ||
                parentClassName.Equals("Msvm_EmulatedEthernetPortSettingData", StringComparison.InvariantCultureIgnoreCase))
          {
            var resourceType = parent["ResourceType"];
            // Only parents of resource type 10 are disabled. The adapter is given state 3 and is
            // sent back through ModifyResourceSettings by the caller.
            if (resourceType != null && resourceType.ToString().Equals("10", StringComparison.InvariantCultureIgnoreCase))
            {
              adapter["EnabledState"] = 3;
              Log(currentMethod, "Disabling adapter");
              return true;
            }
            else
            {
              Log(currentMethod, "Adaptor Parent Resource Type is not 10");
            }
          }
          else
          {
            Log(currentMethod, "Adaptor Parent class cannot be disabled");
          }
        }
      }
      else
      {
        Log(currentMethod, $"ALREADY DISABLED NETWORK ADAPTER: {iId} :: ElementName: {eName} :: EnabledState: {eStatus}");
      }

      return false;
    }

    private void LogNetworkAdapterData(ManagementObject adapter, ManagementObject parent)
    {
      var currentMethod = System.Reflection.MethodBase.GetCurrentMethod().Name;
      try
      {
        string iId = adapter["InstanceID"].ToString();
        object eName = adapter["ElementName"];
        string eStatus = adapter["EnabledState"].ToString().Trim();
        Log(currentMethod, $"FOUND NETWORK ADAPTER: {iId} :: ElementName: {eName} :: EnabledState: {eStatus}");

        if (parent == null)
        {
          Log(currentMethod, "No parent for " + iId);
        }
        else
        {
          var pName = parent.ClassPath.ClassName;
          string piId = parent["InstanceID"].ToString();
          object peName = parent["ElementName"];
          Log(currentMethod, $"PARENT: {piId} :: ElementName: {peName} :: ClassName: {pName}");
          object prType = parent["ResourceSubType"];
          object pRT = parent["ResourceType"];
          Log(currentMethod, $"PARENT ResourceSubtype: {prType} ::Resourcetype: {pRT}");
        }
      }
      catch (Exception ex)
      {
        // Logging failures are reported as warnings and swallowed, so diagnostics never stop a
        // disable.
        logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to log Network Adapter data", ex);
      }
    }

    private void ValidatePlannedSystem(ManagementObject virtualSystemService, ManagementObject plannedSystem)
    {
      var currentMethod = System.Reflection.MethodBase.GetCurrentMethod().Name;
      try
      {
        Log(currentMethod, $"Validating Planned Virtual Machine \"{plannedSystem["ElementName"]}\" ({plannedSystem["Name"]})...");

        using (ManagementBaseObject serviceParameters = virtualSystemService.GetMethodParameters(WmiConstants.ManagementMethodValidatePlannedsystem))
        {
          serviceParameters[WmiConstants.ParameterPlannedSystem] = plannedSystem.Path;

          Log(currentMethod, $"Invoking {WmiConstants.ManagementMethodValidatePlannedsystem}");
          using (ManagementBaseObject outParams = virtualSystemService.InvokeMethod(WmiConstants.ManagementMethodValidatePlannedsystem, serviceParameters, null))
          {
            Log(currentMethod, $"{WmiConstants.ManagementMethodValidatePlannedsystem} invoked");
            if (outParams == null) { throw new ArgumentNullException("outParams"); }

            Providers.HyperV.WmiBase.ValidateOutput(outParams, virtualSystemService.Scope);
            Log(currentMethod, "Planned system validated");
          }
        }
      }
      catch (Exception ex)
      {
        Log(currentMethod, "Error occured during validate planned system: ", ex);
        throw;
      }
    }
  }
}
