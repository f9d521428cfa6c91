using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using FileLocationDetails = Lannoto.Vmb.SharedContracts.Data.Vss.FileLocationDetails;

namespace Lannoto.Providers.Vss
{
    /// <summary>
    /// Takes the Hyper-V VSS snapshots of the backup agent (written from IVssBackupProvider, the
    /// agent's VSS installer and VssRestoreProvider beside it): the Hyper-V VSS writer gives each
    /// VM's files, their volumes are shadowed in one snapshot set, and each file's path in the
    /// snapshot is reported. All of it goes through the native VSS library (VssApi), which only
    /// exists on a Windows host. A VM whose writer component is missing falls back to the files
    /// its configuration names (crash consistent).
    /// </summary>
    public class VssBackupProvider : IVssBackupProvider
    {
        private readonly IHyperVConfigFactory hyperVConfigFactory;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly ILogProvider logProvider;
        private readonly string vssLogFile;

        public VssBackupProvider(IHyperVConfigFactory hyperVConfigFactory, IPathTimestampProvider pathTimestampProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider,
            string vssLogFile, string writerOverrideFile = "", string enableProvidersFile = "", string providerOverrideFile = "")
        {
            this.hyperVConfigFactory = hyperVConfigFactory ?? throw new ArgumentNullException(nameof(hyperVConfigFactory));
            this.profileFolderProvider = profileFolderProvider;
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.vssLogFile = vssLogFile;
        }

        public void GetFileLists(List<VirtualMachineBase> virtualMachines, out List<VmVssDescriptor> pVssVmDescriptors, out List<string> drivesToShadow, out Exception exception)
        {
            pVssVmDescriptors = new List<VmVssDescriptor>();
            drivesToShadow = new List<string>();
            exception = null;
            try
            {
                Initialise(virtualMachines);
                var components = VssApi.GetComponents();
                foreach (var vm in virtualMachines)
                {
                    var files = components.Any(c => c.IndexOf(vm.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) >= 0)
                        ? VssApi.CompileFileList(vm.VirtualMachineSystemId, logProvider).Select(path => new FileLocationDetails { OriginalFilePath = path }).ToList()
                        : GetCrashConsistentFileListForVm(vm.VirtualMachineSystemId);
                    pVssVmDescriptors.Add(new VmVssDescriptor { VmId = vm.VirtualMachineSystemId, VirtualMachineDetails = vm, FileLocationDetails = files });
                }

                drivesToShadow = pVssVmDescriptors.SelectMany(d => d.FileLocationDetails).Select(f => VssApi.GetVolume(f.OriginalFilePath)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                exception = ex;
            }
        }

        /// <summary>The VM's configuration file and the disks it names, from the Hyper-V configuration folder.</summary>
        public List<FileLocationDetails> GetCrashConsistentFileListForVm(string vmId)
        {
            var configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Hyper-V", "Virtual Machines", vmId + ".xml");
            var config = hyperVConfigFactory.CreateHyperVConfig(configFile, logProvider);
            try
            {
                return new[] { config.ConfigFile, config.VSV, config.BIN }.Where(p => !string.IsNullOrEmpty(p))
                    .Concat(config.BackupPaths.Select(d => d.DrivePath))
                    .Select(path => new FileLocationDetails { OriginalFilePath = path }).ToList();
            }
            finally
            {
                hyperVConfigFactory.Release(config);
            }
        }

        public void ShadowCopy(bool appConsistent, List<VirtualMachineBase> virtualMachines, SnapshotQueueItem snapshotQueueItem, out List<VmVssDescriptor> pVssVmDescriptors, out List<string> pSuccessfulVms,
            out Dictionary<string, Exception> pCrashConsistentVms, out Dictionary<string, Exception> pRemovedVms, out Dictionary<string, string> pVssMetadataCollection,
            out Dictionary<string, List<KeyValuePair<string, string>>> pAdditionalExclusions, out string identifier, out ErrorMessage errorMessage, out List<string> disksToShadow,
            out DateTime snapshotTimeStamp, out string snaphostSetId)
        {
            pSuccessfulVms = new List<string>();
            pCrashConsistentVms = new Dictionary<string, Exception>();
            pRemovedVms = new Dictionary<string, Exception>();
            pVssMetadataCollection = new Dictionary<string, string>();
            pAdditionalExclusions = new Dictionary<string, List<KeyValuePair<string, string>>>();
            identifier = null;
            errorMessage = null;
            snapshotTimeStamp = DateTime.MinValue;
            snaphostSetId = null;

            GetFileLists(virtualMachines, out pVssVmDescriptors, out disksToShadow, out var exception);
            if (exception != null)
            {
                foreach (var vm in virtualMachines)
                {
                    pRemovedVms[vm.VirtualMachineSystemId] = exception;
                }

                return;
            }

            var success = false;
            try
            {
                foreach (var drive in disksToShadow)
                {
                    VssApi.AddSourcePath(drive);
                }

                VssApi.PrepareShadow(Guid.NewGuid().ToString());
                if (VssApi.MakeShadow(appConsistent ? VssApi.VssBackupType.VSS_BT_FULL : VssApi.VssBackupType.VSS_BT_COPY, Guid.Empty) != 0)
                {
                    throw new Exception("ALTERR_VSSBACKUPPROVIDER_001");
                }

                var snapshotSet = VssApi.GetSnapshotSetId();
                snaphostSetId = snapshotSet.ToString();
                identifier = snaphostSetId;
                var writerMetadata = VssApi.GetWriterMetadata();
                var drives = disksToShadow;
                for (var position = 0; position < drives.Count; position++)
                {
                    var drive = drives[position];
                    var source = VssApi.GetSource(position);
                    var snapshotId = VssApi.GetSnapshotId(position);
                    snapshotTimeStamp = VssApi.GetSnapshotTimestamp(position);
                    foreach (var file in pVssVmDescriptors.SelectMany(d => d.FileLocationDetails).Where(f => f.OriginalFilePath.StartsWith(drive, StringComparison.OrdinalIgnoreCase)))
                    {
                        file.VssFilePath = source + file.OriginalFilePath.Substring(drive.Length);
                        file.VssSnapshot = snapshotId;
                        file.VssSnapshotSet = snapshotSet;
                        file.VssVolume = drive;
                        file.VssTime = snapshotTimeStamp;
                    }
                }

                foreach (var descriptor in pVssVmDescriptors)
                {
                    pVssMetadataCollection[descriptor.VmId] = writerMetadata;
                    if (appConsistent)
                    {
                        pSuccessfulVms.Add(descriptor.VmId);
                    }
                    else
                    {
                        pCrashConsistentVms[descriptor.VmId] = null;
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                errorMessage = new ErrorMessage { ErrorTime = DateTime.Now, Items = new List<ErrorMessageItem> { new ErrorMessageItem("ALTERR_VSSBACKUPPROVIDER_001", false, new List<string> { ex.Message }) } };
            }
            finally
            {
                VssApi.Cleanup(success);
            }
        }

        public Guid StartShadowCopy() => VssApi.StartShadowCopySet();

        public bool DeleteShadow(Guid snapshotId) => VssApi.DeleteShadowCopy(snapshotId) == 0;

        public bool DeleteShadowSet(Guid snapshotSetId) => VssApi.DeleteShadowCopySet(snapshotSetId) == 0;

        public Dictionary<string, int> ListVolumeSnapshots() => VssApi.GetVolumeSnapshotCount();

        public List<Guid> ListSnapshotIds() => VssApi.ListSnapshotIds();

        private void Initialise(List<VirtualMachineBase> virtualMachines)
        {
            VssApi.Initialise();
            VssApi.RotateLogFile(vssLogFile ?? "");
            foreach (var vm in virtualMachines)
            {
                VssApi.AddVirtualMachine(vm.VirtualMachineSystemId);
            }
        }
    }
}
