/*
 * Builds a complete vSphere VirtualMachineConfigInfo for a helper VM that a set of disks is
 * attached to for restore. PrepareVmConfigForDiskRestore fills fixed CPU, memory, flag, tools and
 * file settings through small private setters. GetDiskRestoreHardware then builds the device list:
 * fixed IDE, PS2, PCI, SIO, input, video, network and VMCI devices, one LSI Logic SAS controller
 * per SCSI controller number derived from the disk keys, and one VirtualDisk per dictionary entry.
 * The disk keys tie these parts together: GetScsiKey maps a key to a controller number, 1000 plus
 * that number is the controller's key, and GetDiskUnitNumber gives the disk's slot on it. Each
 * step traces through Log, which accepts a null logger.
 */
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vim25Api;
namespace Lannoto.Providers.Vmware.Helpers
{
    /// <summary>
    /// Every member is static and each call builds new objects, so separate calls share no state.
    /// </summary>
    public static class RestoreDiskHelper
    {
        /// <summary>
        /// Type label that Log passes to GetTypeMethodLabel, so each trace line from this class
        /// carries this name together with the method name.
        /// </summary>
        public const string Type = "Lannoto.Providers.Vmware.Helpers.RestoreDiskHelper";
        /// <summary>
        /// Gets the configure spec from disk list.
        /// </summary>
        /// <param name="diskList">The disk list.</param>
        /// <param name="vmDataStoreName">Name of the vm data store.</param>
        /// <returns></returns>
        /// <exception cref="Exception">ALTERR_RESTOREDISKHELPER_001</exception>
        public static VirtualMachineConfigInfo PrepareVmConfigForDiskRestore(
            IDictionary<string, LannotoTuple<long, string, int>> diskList,
            string vmDataStoreName,
            bool isNicDisabled,
            ILogProvider logger)
        {
            // An exception from any setter below is logged and rethrown as a plain Exception. Its
            // message is the code ALTERR_RESTOREDISKHELPER_001 and the original is kept as
            // InnerException, so callers see only the code in Message.
            try
            {
                Log(logger, "Starting VM Config prepare for disk restore", MethodBase.GetCurrentMethod().Name);
                VirtualMachineConfigInfo vmConfigInfo = new VirtualMachineConfigInfo();
                // Change tracking is switched on both here and through the ctkEnabled entries that
                // GetDiskRestoreExtraconfig adds a few steps later.
                vmConfigInfo.changeTrackingEnabled = true;
                // The Vim25Api classes follow the .NET XML serialization pattern: a value-type
                // field is written only when its matching ...Specified flag is true. That is why
                // each value set here is paired with its flag.
                vmConfigInfo.changeTrackingEnabledSpecified = true;
                GetDiskRestoreCpuAllocation(vmConfigInfo);
                vmConfigInfo.cpuHotAddEnabled = false;
                vmConfigInfo.cpuHotAddEnabledSpecified = true;
                vmConfigInfo.cpuHotRemoveEnabled = false;
                vmConfigInfo.cpuHotRemoveEnabledSpecified = true;
                // GetDiskRestoreFileInfo uses this same string as the VM's folder name on the
                // datastore.
                vmConfigInfo.name = "VellarelDiskRestoreVM";
                vmConfigInfo.guestId = "windows9Server64Guest";
                GetDiskRestoreExtraconfig(vmConfigInfo, logger);
                GetDiskRestoreFileInfo(vmConfigInfo, vmDataStoreName);
                vmConfigInfo.firmware = "bios";
                GetDiskRestoreFlagInfo(vmConfigInfo);
                GetDiskRestoreConfigInfo(vmConfigInfo);
                // This is the only step that reads diskList and isNicDisabled. Every other setting
                // in this method is the same on every call.
                GetDiskRestoreHardware(diskList, vmConfigInfo, isNicDisabled, logger);
                vmConfigInfo.latencySensitivity = new LatencySensitivity() { level = LatencySensitivitySensitivityLevel.normal };
                vmConfigInfo.maxMksConnections = 40;
                vmConfigInfo.maxMksConnectionsSpecified = true;
                GetDiskRestoreMemoryAllocation(vmConfigInfo);
                vmConfigInfo.memoryHotAddEnabled = false;
                vmConfigInfo.memoryHotAddEnabledSpecified = true;
                vmConfigInfo.memoryReservationLockedToMax = false;
                vmConfigInfo.memoryReservationLockedToMaxSpecified = true;
                vmConfigInfo.messageBusTunnelEnabled = false;
                vmConfigInfo.messageBusTunnelEnabledSpecified = true;
                vmConfigInfo.modified = new DateTime(1970, 1, 1, 0, 0, 0);
                vmConfigInfo.nestedHVEnabled = false;
                // With its Specified flag false, nestedHVEnabled is left out of the serialized
                // config, so the false value on the line above is not sent.
                vmConfigInfo.nestedHVEnabledSpecified = false;
                vmConfigInfo.npivTemporaryDisabled = true;
                vmConfigInfo.npivTemporaryDisabledSpecified = true;
                GetDiskRestoreHardwareUpgradeInfo(vmConfigInfo);
                vmConfigInfo.swapPlacement = "inherit";
                GetDiskRestoreToolsConfig(vmConfigInfo);
                // A new random UUID is made on each call, so configs built by separate calls
                // differ in uuid.
                vmConfigInfo.uuid = Guid.NewGuid().ToString();
                vmConfigInfo.vAssertsEnabled = false;
                vmConfigInfo.vAssertsEnabledSpecified = true;
                vmConfigInfo.vPMCEnabled = false;
                vmConfigInfo.vPMCEnabledSpecified = true;
                vmConfigInfo.version = "vmx-11";
                return vmConfigInfo;
            }
            catch (Exception ex)
            {
                Log(logger, "An exception has occurred while preparing disk restore config",
                    MethodBase.GetCurrentMethod().Name,
                    ex);
                throw new Exception("ALTERR_RESTOREDISKHELPER_001", ex);
            }
            finally
            {
                // Runs after both the return and the rethrow, so the "Finished" trace appears even
                // when preparation failed.
                Log(logger, "Finished VM Config prepare for disk restore", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// CPU allocation with no reservation and a limit of -1, which vSphere reads as no limit.
        /// overheadLimit is left out because its Specified flag is false. Shares use the normal
        /// level with a count of 1000.
        /// </summary>
        private static void GetDiskRestoreCpuAllocation(VirtualMachineConfigInfo vmConfig)
        {
            vmConfig.cpuAllocation = new ResourceAllocationInfo
            {
                expandableReservation = false,
                expandableReservationSpecified = true,
                limit = -1,
                limitSpecified = true,
                overheadLimit = 0,
                overheadLimitSpecified = false,
                reservation = 0,
                reservationSpecified = true,
                shares = new SharesInfo
                {
                    level = SharesLevel.normal,
                    shares = 1000
                }
            };
        }

        /// <summary>
        /// Gets the disk restore's vm extraconfig.
        /// 
        ///         nvram                           DiskRestoreDefault.nvram
        ///         pciBridge0.present              TRUE
        ///         pciBridge4.present              TRUE
        ///         pciBridge4.virtualDev           pcieRootPort
        ///         pciBridge4.functions            "8"
        ///         pciBridge5.present              TRUE
        ///         pciBridge5.virtualDev           pcieRootPort
        ///         pciBridge5.functions            "8"
        ///         pciBridge6.present              TRUE
        ///         pciBridge6.virtualDev           pcieRootPort
        ///         pciBridge6.functions            "8"
        ///         pciBridge7.present              TRUE
        ///         pciBridge7.virtualDev           pcieRootPort
        ///         pciBridge7.functions            "8"
        ///         hpet0.present                   true
        ///         ctkEnabled                      true
        ///         scsi0:0.ctkEnabled              true
        ///         svga.present                    TRUE
        ///         vmware.tools.internalversion    0
        ///         vmware.tools.requiredversion    9536
        /// </summary>
        /// <param name="vmConfig">The vm configuration.</param>
        private static void GetDiskRestoreExtraconfig(VirtualMachineConfigInfo vmConfig, ILogProvider logger)
        {
            // Replaces any existing extraConfig with a fresh array from
            // GetExtraConfigDefaultValues.
            vmConfig.extraConfig = GetExtraConfigDefaultValues(logger);
        }

        /// <summary>
        /// Public, so other code can read the same default extraConfig entries. A new array is
        /// returned on each call, so a caller can change it without affecting later calls.
        /// </summary>
        public static OptionValue[] GetExtraConfigDefaultValues(ILogProvider logger)
        {
            Log(logger, "Loading default ExtraConfig values into Config", "GetExtraConfigDefaultValues");
            // Of the per-disk settings, only slot 0 on controller 0 gets a ctkEnabled entry; that
            // is disk key 2000 under GetScsiKey and GetDiskUnitNumber. Disks with other keys built
            // by GetDiskRestoreDisks get no entry from this list.
            return new[]
            {
                new OptionValue
                {
                    key = "nvram",
                    value = "DiskRestoreDefault.nvram"
                },
                new OptionValue
                {
                    key = "pciBridge0.present",
                    value = "TRUE"
                },
                new OptionValue
                {
                    key = "svga.present",
                    value = "TRUE"
                },
                new OptionValue
                {
                    key = "pciBridge4.present",
                    value = "TRUE"
                },
                new OptionValue
                {
                    key = "pciBridge4.virtualDev",
                    value = "pcieRootPort"
                },
                new OptionValue
                {
                    key = "pciBridge4.functions",
                    value =  "8"
                },
                new OptionValue
                {
                    key = "pciBridge5.present",
                    value = "TRUE"
                },
                new OptionValue
                {
                    key = "pciBridge5.virtualDev",
                    value =  "pcieRootPort"
                },
                new OptionValue
                {
                    key = "pciBridge5.functions",
                    value = "8"
                },
                new OptionValue
                {
                    key = "pciBridge6.present",
                    value = "TRUE"
                },
                new OptionValue
                {
                    key = "pciBridge6.virtualDev",
                    value = "pcieRootPort"
                },
                new OptionValue
                {
                    key = "pciBridge6.functions",
                    value = "8"
                },
                new OptionValue
                {
                    key = "pciBridge7.present",
                    value = "TRUE"
                },
                new OptionValue
                {
                    key = "pciBridge7.virtualDev",
                    value = "pcieRootPort"
                },
                new OptionValue
                {
                    key = "pciBridge7.functions",
                    value = "8"
                },
                new OptionValue
                {
                    key = "hpet0.present",
                    value = "true"
                },
                new OptionValue
                {
                    key = "ctkEnabled",
                    value = "true"
                },
                new OptionValue
                {
                    key = "scsi0:0.ctkEnabled",
                    value = "true"
                },
                new OptionValue
                {
                    key = "vmware.tools.internalversion",
                    value = "0"
                },
                new OptionValue
                {
                    key = "vmware.tools.requiredversion",
                    value = "9536"
                }
            };
        }

        /// <summary>
        /// Gets the vm file info.
        /// </summary>
        /// <param name="vmConfig">The vm configuration.</param>
        /// <param name="vmDataStoreName">Name of the vm data store.</param>
        private static void GetDiskRestoreFileInfo(VirtualMachineConfigInfo vmConfig, string vmDataStoreName)
        {
            // Every path uses the datastore path form "[datastore] folder". With vmDataStoreName
            // "ds1", vmPathName becomes "[ds1] VellarelDiskRestoreVM/LannotoDiskRestoreVM.vmx",
            // and the log, snapshot and suspend directories all point at "[ds1]
            // VellarelDiskRestoreVM". The name is inserted as given, without any check.
            vmConfig.files = new VirtualMachineFileInfo
            {
                logDirectory = $"[{vmDataStoreName}] VellarelDiskRestoreVM",
                snapshotDirectory = $"[{vmDataStoreName}] VellarelDiskRestoreVM",
                suspendDirectory = $"[{vmDataStoreName}] VellarelDiskRestoreVM",
                vmPathName = $"[{vmDataStoreName}] VellarelDiskRestoreVM/LannotoDiskRestoreVM.vmx"
            };
        }

        /// <summary>
        /// Fixed VM flags: logging on, snapshots allowed and unlocked, and automatic choice of
        /// execution and MMU virtualization. String fields such as htSharing have no Specified
        /// flag, so they are sent whenever they are non-null.
        /// </summary>
        private static void GetDiskRestoreFlagInfo(VirtualMachineConfigInfo vmConfig)
        {
            vmConfig.flags = new VirtualMachineFlagInfo
            {
                disableAcceleration = false,
                disableAccelerationSpecified = true,
                diskUuidEnabled = false,
                diskUuidEnabledSpecified = true,
                enableLogging = true,
                enableLoggingSpecified = true,
                faultToleranceType = "unset",
                htSharing = "any",
                monitorType = "release",
                recordReplayEnabled = false,
                recordReplayEnabledSpecified = true,
                runWithDebugInfo = false,
                runWithDebugInfoSpecified = true,
                snapshotDisabled = false,
                snapshotDisabledSpecified = true,
                snapshotLocked = false,
                snapshotLockedSpecified = true,
                snapshotPowerOffBehavior = "powerOff",
                useToe = false,
                useToeSpecified = true,
                virtualExecUsage = "hvAuto",
                virtualMmuUsage = "automatic"
            };
        }

        /// <summary>
        /// Sets only forkConfigInfo, with fork parent support switched off.
        /// </summary>
        private static void GetDiskRestoreConfigInfo(VirtualMachineConfigInfo vmConfig)
        {
            vmConfig.forkConfigInfo = new VirtualMachineForkConfigInfo
            {
                parentEnabled = false,
                parentEnabledSpecified = true
            };
        }

        /// <summary>
        /// The hardware object must be created before GetDiskRestoreHardwareDevices runs, because
        /// that method writes vmConfig.hardware.device. One CPU with one core per socket and 2048
        /// MB of memory are fixed, however many disks are attached.
        /// </summary>
        private static void GetDiskRestoreHardware(IDictionary<string, LannotoTuple<long, string, int>> diskList,
            VirtualMachineConfigInfo vmConfig, bool isNicDisabled, ILogProvider logger)
        {
            vmConfig.hardware = new VirtualHardware();
            vmConfig.hardware.memoryMB = 2048; // 2048MB
            vmConfig.hardware.numCPU = 1;
            vmConfig.hardware.numCoresPerSocket = 1;
            vmConfig.hardware.numCoresPerSocketSpecified = true;
            vmConfig.hardware.virtualICH7MPresent = false;
            vmConfig.hardware.virtualICH7MPresentSpecified = true;
            vmConfig.hardware.virtualSMCPresent = false;
            vmConfig.hardware.virtualSMCPresentSpecified = true;
            GetDiskRestoreHardwareDevices(diskList, vmConfig, isNicDisabled, logger);
        }

        /// <summary>
        /// Same shape as the CPU allocation: no reservation, a limit of -1 for no limit, and the
        /// normal share level. It differs in using 5120 shares and in having no overheadLimit field
        /// at all.
        /// </summary>
        private static void GetDiskRestoreMemoryAllocation(VirtualMachineConfigInfo vmConfig)
        {
            vmConfig.memoryAllocation = new ResourceAllocationInfo
            {
                expandableReservation = false,
                expandableReservationSpecified = true,
                limit = -1,
                limitSpecified = true,
                reservation = 0,
                reservationSpecified = true,
                shares = new SharesInfo
                {
                    level = SharesLevel.normal,
                    shares = 5120
                }
            };
        }

        /// <summary>
        /// Upgrade policy "never" with status "none", so no hardware upgrade is requested from the
        /// vmx-11 version set in PrepareVmConfigForDiskRestore.
        /// </summary>
        private static void GetDiskRestoreHardwareUpgradeInfo(VirtualMachineConfigInfo vmConfig)
        {
            vmConfig.scheduledHardwareUpgradeInfo = new ScheduledHardwareUpgradeInfo
            {
                scheduledHardwareUpgradeStatus = "none",
                upgradePolicy = "never"
            };
        }

        /// <summary>
        /// Tools scripts run at each listed power event, time sync with the host is off, and
        /// upgrades are manual. toolsVersion 0 matches the vmware.tools.internalversion entry in
        /// extraConfig.
        /// </summary>
        private static void GetDiskRestoreToolsConfig(VirtualMachineConfigInfo vmConfig)
        {
            vmConfig.tools = new ToolsConfigInfo
            {
                afterPowerOn = true,
                afterPowerOnSpecified = true,
                afterResume = true,
                afterResumeSpecified = true,
                beforeGuestShutdown = true,
                beforeGuestShutdownSpecified = true,
                beforeGuestStandby = true,
                beforeGuestStandbySpecified = true,
                syncTimeWithHost = false,
                syncTimeWithHostSpecified = true,
                toolsUpgradePolicy = "manual",
                toolsVersion = 0,
                toolsVersionSpecified = true
            };
        }

        /// <summary>
        /// The order of these calls fixes the order of hardware.device: fixed controllers and
        /// devices first, then SCSI controllers, then disks. Keys link children to controllers.
        /// Keyboard and pointing device name controller 300; video card, VMCI device and SCSI
        /// controllers name 100; each disk names 1000 plus its SCSI controller number. Key values
        /// across these helpers must therefore stay in step.
        /// </summary>
        private static void GetDiskRestoreHardwareDevices(IDictionary<string, LannotoTuple<long, string, int>> diskList,
            VirtualMachineConfigInfo vmConfig, bool isNicDisabled, ILogProvider logger)
        {
            List<VirtualDevice> virtualDevices = new List<VirtualDevice>();
            GetDiskRestoreIDEControllers(virtualDevices);
            GetdiskRestorePCIControllers(virtualDevices);
            GetDiskRestoreInputDevices(virtualDevices);
            GetDiskRestoreVideoCard(virtualDevices);
            GetDiskRestoreEthernetCard(virtualDevices, isNicDisabled);
            GetDiskRestoreVMCIDevice(virtualDevices);
            GetDiskRestoreLSILogicController(diskList, virtualDevices);
            GetDiskRestoreDisks(diskList, virtualDevices, logger);
            vmConfig.hardware.device = virtualDevices.ToArray();
        }

        /// <summary>
        /// Two IDE controllers with fixed keys 200 and 201. No device in this list names either one
        /// as its controller, so they have no children.
        /// </summary>
        private static void GetDiskRestoreIDEControllers(List<VirtualDevice> virtualDevices)
        {
            VirtualIDEController onBoardIDE = new VirtualIDEController
            {
                busNumber = 0,
                deviceInfo = new Description
                {
                    label = "IDE 0",
                    summary = "IDE 0",
                },
                key = 200,
            };
            VirtualIDEController virtualIde1 = new VirtualIDEController
            {
                busNumber = 0,
                deviceInfo = new Description
                {
                    label = "IDE 1",
                    summary = "IDE 1"
                },
                key = 201,
            };
            virtualDevices.Add(onBoardIDE);
            virtualDevices.Add(virtualIde1);
        }

        /// <summary>
        /// Despite the method name, this builds the PS2, PCI and SIO controllers. Each device array
        /// lists the keys of children built elsewhere. PS2 controller 300 lists 600 and 700
        /// (keyboard and pointing device). PCI controller 100 lists 500 (video card), 12000 (VMCI
        /// device) and 1000 (SCSI controller 0).
        /// </summary>
        private static void GetdiskRestorePCIControllers(List<VirtualDevice> virtualDevices)
        {
            VirtualPS2Controller ps2Controller = new VirtualPS2Controller()
            {
                busNumber = 0,
                device = new[] { 600, 700 },
                deviceInfo = new Description
                {
                    label = "PS2 controller 0",
                    summary = "PS2 controller 0",
                },
                key = 300
            };
            VirtualPCIController virtualPciController = new VirtualPCIController()
            {
                busNumber = 0,
                device = new[] { 500, 12000, 1000 },
                deviceInfo = new Description
                {
                    label = "PS2 controller 0",
                    summary = "PS2 controller 0",
                },
                key = 100
            };
            VirtualSIOController virtualSioController = new VirtualSIOController()
            {
                busNumber = 0,
                deviceInfo = new Description
                {
                    label = "SIO controller 0",
                    summary = "SIO controller 0",
                },
                key = 400
            };
            virtualDevices.Add(ps2Controller);
            virtualDevices.Add(virtualPciController);
            virtualDevices.Add(virtualSioController);
        }

        /// <summary>
        /// Keyboard and pointing device sit on PS2 controller 300 at unit numbers 0 and 1. Their
        /// keys, 600 and 700, are the ones that controller lists in its device array.
        /// </summary>
        private static void GetDiskRestoreInputDevices(List<VirtualDevice> virtualDevices)
        {
            VirtualKeyboard virtualKeyboard = new VirtualKeyboard
            {
                controllerKey = 300,
                controllerKeySpecified = true,
                deviceInfo = new Description
                {
                    label = "Keyboard ",
                    summary = "Keyboard"
                },
                key = 600,
                unitNumber = 0,
                unitNumberSpecified = true
            };
            VirtualPointingDevice virtualPointingDevice = new VirtualPointingDevice
            {
                backing = new VirtualPointingDeviceDeviceBackingInfo
                {
                    deviceName = "",
                    hostPointingDevice = "autodetect",
                    useAutoDetect = false,
                    useAutoDetectSpecified = true
                },
                controllerKey = 300,
                controllerKeySpecified = true,
                deviceInfo = new Description
                {
                    label = "Pointing device ",
                    summary = "Pointing device; Device"
                },
                key = 700,
                unitNumber = 1,
                unitNumberSpecified = true
            };
            virtualDevices.Add(virtualKeyboard);
            virtualDevices.Add(virtualPointingDevice);
        }

        /// <summary>
        /// Video card on PCI controller 100 with key 500, as that controller lists. It has 4096 KB
        /// of video RAM and 262144 KB (256 MB) of graphics memory for one display, with 3D support
        /// off.
        /// </summary>
        private static void GetDiskRestoreVideoCard(List<VirtualDevice> virtualDevices)
        {
            VirtualMachineVideoCard videoCardDevice = new VirtualMachineVideoCard
            {
                controllerKey = 100,
                controllerKeySpecified = true,
                deviceInfo = new Description
                {
                    label = "Video card ",
                    summary = "Video card"
                },
                enable3DSupport = false,
                enable3DSupportSpecified = true,
                graphicsMemorySizeInKB = 262144L,
                graphicsMemorySizeInKBSpecified = true,
                key = 500,
                numDisplays = 1,
                numDisplaysSpecified = true,
                unitNumber = 0,
                unitNumberSpecified = true,
                use3dRenderer = "automatic",
                useAutoDetect = false,
                useAutoDetectSpecified = true,
                videoRamSizeInKB = 4096L,
                videoRamSizeInKBSpecified = true
            };

            virtualDevices.Add(videoCardDevice);
        }

        /// <summary>
        /// A single vmxnet3 adapter backed by the network named "VM Network". isNicDisabled inverts
        /// both startConnected and connected, so true gives an adapter that exists but is connected
        /// neither at power-on nor now. Its key is -1, unlike the fixed positive keys of the other
        /// devices, and it names no controllerKey or unitNumber.
        /// </summary>
        private static void GetDiskRestoreEthernetCard(List<VirtualDevice> virtualDevices, bool isNicDisabled)
        {
            VirtualEthernetCardNetworkBackingInfo virtualNetBacking = new VirtualEthernetCardNetworkBackingInfo()
            {
                deviceName = "VM Network",
            };

            VirtualVmxnet3 virtualVmxNet403 = new VirtualVmxnet3
            {
                key = -1,
                backing = virtualNetBacking,
                addressType = "generated",
                connectable = new VirtualDeviceConnectInfo
                {
                    migrateConnect = "unset",
                    startConnected = !isNicDisabled,
                    allowGuestControl = true,
                    connected = !isNicDisabled,
                    status = "untried"
                }
            };
            virtualDevices.Add(virtualVmxNet403);
        }

        /// <summary>
        /// VMCI device on PCI controller 100 with key 12000, which that controller lists, at unit
        /// number 17. Unrestricted communication and filtering are both off.
        /// </summary>
        private static void GetDiskRestoreVMCIDevice(List<VirtualDevice> virtualDevices)
        {
            VirtualMachineVMCIDevice vmciDevice = new VirtualMachineVMCIDevice()
            {
                allowUnrestrictedCommunication = false,
                allowUnrestrictedCommunicationSpecified = true,
                controllerKey = 100,
                controllerKeySpecified = true,
                deviceInfo = new Description
                {
                    label = "VMCI device",
                    summary = "Device on the virtual machine PCI bus that provides support for the virtual machine communication interface"
                },
                filterEnable = false,
                filterEnableSpecified = true,
                id = -1L,
                idSpecified = true,
                key = 12000,
                unitNumber = 17,
                unitNumberSpecified = true
            };

            virtualDevices.Add(vmciDevice);
        }

        /// <summary>
        /// Adds one LSI Logic SAS controller for each distinct number n from GetScsiKeys.
        /// Controller n gets busNumber n, key 1000 + n and unitNumber 3 + n on PCI controller 100;
        /// its device array holds the keys of the disks that GetScsiKey maps to n. Example: disk
        /// keys 2000, 2001 and 2016 give controller 0 (key 1000, unit 3, devices 2000 and 2001) and
        /// controller 1 (key 1001, unit 4, device 2016). An empty diskList adds no controller.
        /// </summary>
        private static void GetDiskRestoreLSILogicController(IDictionary<string, LannotoTuple<long, string, int>> diskList,
            List<VirtualDevice> virtualDevices)
        {
            IEnumerable<int> scsiKeys = GetScsiKeys(diskList);
            foreach (int scsiKey in scsiKeys)
            {
                // scsiCtlrUnitNumber 7 is the controller's own slot on its bus.
                VirtualLsiLogicSASController scsiController = new VirtualLsiLogicSASController
                {
                    busNumber = scsiKey,
                    controllerKey = 100,
                    controllerKeySpecified = true,
                    device = diskList.Values.Where(d => GetScsiKey(d.Item3) == scsiKey).Select(d => d.Item3).ToArray(),
                    deviceInfo = new Description
                    {
                        label = $"SCSI controller {scsiKey}",
                        summary = "LSI Logic SAS"
                    },
                    hotAddRemove = true,
                    hotAddRemoveSpecified = true,
                    key = 1000 + scsiKey,
                    scsiCtlrUnitNumber = 7,
                    scsiCtlrUnitNumberSpecified = true,
                    sharedBus = VirtualSCSISharing.noSharing,
                    unitNumber = 3 + scsiKey,
                    unitNumberSpecified = true
                };

                virtualDevices.Add(scsiController);
            }
        }

        /// <summary>
        /// Maps each disk key to its controller number and drops repeats, keeping first-seen order.
        /// Keys 2016, 2000 and 2017 give 1, 0.
        /// </summary>
        private static IEnumerable<int> GetScsiKeys(IDictionary<string, LannotoTuple<long, string, int>> diskList)
        {
            List<int> scsiKeys = new List<int>();
            foreach (var disk in diskList)
            {
                scsiKeys.Add(GetScsiKey(disk.Value.Item3));
            }
            return scsiKeys.Distinct().ToList();
        }

        /// <summary>
        /// If the disk key is 2000-2015 then that belongs to SCSI Controller 0<para />
        /// If the disk key is 2016-2031 then that belongs to SCSI Controller 1 and so forth.<para />
        /// </summary>
        /// <param name="diskKey">The disk key.</param>
        /// <returns>int.</returns>
        private static int GetScsiKey(int diskKey)
        {
            // Integer division truncates toward zero: key 2017 gives 17 / 16 = 1, 2031 gives 1,
            // and 2032 gives 2. For keys below 2000 the quotient is zero or negative before
            // Math.Abs: 1990 gives -10 / 16 = 0, and 1980 gives -20 / 16 = -1, returned as 1.
            return Math.Abs((diskKey - 2000) / 16);
        }

        /// <summary>
        /// Builds one VirtualDisk per diskList entry, in dictionary enumeration order; that order
        /// also sets the "Hard disk N" labels. The entry's key is the disk file name. In its value,
        /// Item1 is the capacity in bytes, Item2 the datastore name, and Item3 the disk key, which
        /// sets the disk's key, unit number and controller.
        /// </summary>
        private static void GetDiskRestoreDisks(IDictionary<string, LannotoTuple<long, string, int>> diskList,
            List<VirtualDevice> virtualDevices, ILogProvider logger)
        {
            string callerMethodName = MethodBase.GetCurrentMethod().Name;
            for (int i = 0; i < diskList.Count; i++)
            {
                string diskName = diskList.ElementAt(i).Key;
                Log(logger, $"Processing disk restore virtual disk: {diskName}", MethodBase.GetCurrentMethod().Name);
                // Keeps the text before the first '.' and then before the first backslash, so
                // "abc.vmdk" gives "abc" and "abc\d1.vmdk" also gives "abc".
                string diskUuid = diskName.Split('.')[0].Split('\\')[0];
                long diskCapacityInBytes = diskList.ElementAt(i).Value.Item1;
                // Truncating division: 10737418240 bytes give 10485760 KB, and any remainder under
                // 1024 bytes is dropped.
                long diskCapacityInKb = diskCapacityInBytes / 1024;
                int diskKey = diskList.ElementAt(i).Value.Item3;
                // Slot on the disk's controller. Key 2017 gives 17 % 16 = 1 on controller 1 (key
                // 1001).
                int diskUnitNumber = GetDiskUnitNumber(diskKey);
                Log(logger, $"DiskKey: {diskKey}", callerMethodName);
                Log(logger, $"UnitNumber: {diskUnitNumber}", callerMethodName);
                // The backing's fileName holds only the bracketed datastore name, with no folder
                // or file part, and the uuid comes from diskUuid. The disk is persistent and not
                // thin-provisioned. controllerKey uses the same 1000 + GetScsiKey formula as
                // GetDiskRestoreLSILogicController, so each disk lands on the controller that
                // lists it. The summary formats KB with N0, so its group separator follows the
                // current culture.
                VirtualDisk hardDisk = new VirtualDisk
                {
                    backing = new VirtualDiskFlatVer2BackingInfo
                    {
                        diskMode = "persistent",
                        eagerlyScrub = false,
                        eagerlyScrubSpecified = true,
                        fileName = $"[{diskList.ElementAt(i).Value.Item2}]", //Datastore name
                        split = false,
                        splitSpecified = true,
                        thinProvisioned = false,
                        thinProvisionedSpecified = true,
                        uuid = diskUuid,
                        writeThrough = false,
                        writeThroughSpecified = true
                    },
                    capacityInBytes = diskCapacityInBytes,
                    capacityInBytesSpecified = true,
                    capacityInKB = diskCapacityInKb,
                    controllerKey = (1000 + GetScsiKey(diskKey)),
                    controllerKeySpecified = true,
                    deviceInfo = new Description
                    {
                        label = $"Hard disk {i + 1}",
                        summary = $"{diskCapacityInKb:N0} KB"
                    },
                    diskObjectId = "199-" + diskKey,
                    key = diskKey,
                    shares = new SharesInfo
                    {
                        shares = 1000,
                        level = SharesLevel.normal
                    },
                    storageIOAllocation = new StorageIOAllocationInfo
                    {
                        limit = -1,
                        limitSpecified = true,
                        reservation = 0,
                        reservationSpecified = true
                    },
                    unitNumber = diskUnitNumber,
                    unitNumberSpecified = true
                };
                virtualDevices.Add(hardDisk);
                Log(logger, $"Processed disk restore virtual disk: {diskName}", callerMethodName);
                Log(logger, $"Disk Key: {diskKey}", callerMethodName);
                Log(logger, $"Disk Unit Number: {diskUnitNumber}", callerMethodName);
                Log(logger, $"Disk Controller Key: {hardDisk.controllerKey}", callerMethodName);
            }
        }

        /// <summary>
        /// Remainder of the offset from 2000, giving 0 to 15 for keys of 2000 and up: 2000 gives 0,
        /// 2015 gives 15, and 2016 gives 0 again on the next controller. C# % keeps the sign of the
        /// dividend, so a key below 2000, such as 1990, gives -10.
        /// </summary>
        private static int GetDiskUnitNumber(int diskKey)
        {
            return (diskKey - 2000) % 16;
        }

        /// <summary>
        /// Checks a list of disks for repeated keys, then for repeated unit numbers. Each repeated
        /// value is logged with its count before an InvalidOperationException is thrown. Keys are
        /// checked first, so a list with both kinds of repeat reports only the key repeats.
        /// </summary>
        private static void VerifyCreatedVirtualDisks(List<VirtualDisk> disks, ILogProvider logger)
        {
            IEnumerable<LannotoTuple<int, int>> keyDuplicates = GetDuplicateDisks(x => x.key, disks);
            // GetDuplicateDisks returns a List, so the array cast yields null and ToArray copies
            // it. The array is then read once by Any and once by the log loop.
            LannotoTuple<int, int>[] lannotoTuples = keyDuplicates as LannotoTuple<int, int>[] ?? keyDuplicates.ToArray();
            if (lannotoTuples.Any())
            {
                foreach (LannotoTuple<int, int> duplicate in lannotoTuples)
                {
                    Log(logger, $"Duplicate disk key {duplicate.Item1} Count {duplicate.Item2}", MethodBase.GetCurrentMethod().Name);
                }
                throw new InvalidOperationException("Duplicate keys found");
            }
            IEnumerable<LannotoTuple<int, int>> unitNumberDuplicates = GetDuplicateDisks(x => x.unitNumber, disks);
            LannotoTuple<int, int>[] lannotoUnitNumberTuples = unitNumberDuplicates as LannotoTuple<int, int>[] ?? unitNumberDuplicates.ToArray();
            if (lannotoUnitNumberTuples.Any())
            {
                foreach (LannotoTuple<int, int> duplicate in lannotoUnitNumberTuples)
                {
                    Log(logger, $"Duplicate disk unit number {duplicate.Item1} Count {duplicate.Item2}", MethodBase.GetCurrentMethod().Name);
                }
                throw new InvalidOperationException("Duplicate unit numbers found");
            }
        }

        /// <summary>
        /// Groups disks by the selected int and returns one (value, count) pair for each value that
        /// occurs more than once. Keys 2000, 2000 and 2001 give the single pair (2000, 2). With no
        /// repeats the result is an empty list.
        /// </summary>
        private static IEnumerable<LannotoTuple<int, int>> GetDuplicateDisks(Func<VirtualDisk, int> selector, List<VirtualDisk> disks)
        {
            return disks
                .GroupBy(selector)
                .Select(group => new { key = group.Key, count = group.Count() })
                .Where(x => x.count > 1)
                .ToList()
                .ConvertAll(c => new LannotoTuple<int, int>(c.key, c.count));
        }

        /// <summary>
        /// A null provider silences all output, including the console, so callers may pass null.
        /// With an exception the three-argument Trace overload is used, and the label combines Type
        /// with the method name. When the process runs interactively, the text, without the
        /// exception, is also written to the console.
        /// </summary>
        private static void Log(ILogProvider logProvider, string text, string methodName,
            Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type, methodName), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(Type, methodName), text, ex);
            }
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
