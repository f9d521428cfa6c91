/*
 * Collects host facts and changes Hyper-V virtual machines over WMI, on the local machine or on a
 * remote host. Each internal method first gets a ManagementScope from GetScope and wraps any
 * failure in a WmiException. Drive and operating system queries use the cimv2 namespace, and VM
 * work uses virtualization\v2. The three Add methods share one pattern: take the first
 * Msvm_VirtualSystemManagementService instance, find the VM and its settings through WmiUtilities,
 * fetch a default resource template with GetResourceAllocationSettingDataDefault, adjust it,
 * serialize it and pass it to AddResourceSettings. For SCSI disks, AddScsiController must run
 * before AddVhdToVm with the same controller number.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Providers.HyperOperations;

namespace Lannoto.WindowsAgent.Providers.Hyper
{
    /// <summary>
    /// Stateless helper: every method is static and builds its own scope, searchers and service
    /// objects on each call, so calls share no state apart from what they change on the host.
    /// </summary>
    internal class WmiOperations
    {
        /// <summary>
        /// Hyper-V Resource Types taken from
        /// https://msdn.microsoft.com/en-us/library/cc136795(v=vs.85).aspx
        /// </summary>
        private static class ResourceType
        {
            /// <summary>
            /// These values go into WQL text and into comparisons against the ResourceType
            /// property. Other is the one value that makes GetResourceAllocationSettingDataDefault
            /// build its query on OtherResourceType instead of ResourceSubType.
            /// </summary>
            public const ushort Other = 1;
            public const ushort ComputerSystem = 2;
            public const ushort Processor = 3;
            public const ushort Memory = 4;
            public const ushort IDEController = 5;
            public const ushort ParallelSCSIHBA = 6;
            public const ushort FCHBA = 7;
            public const ushort iSCSIHBA = 8;
            public const ushort IBHCA = 9;
            public const ushort EthernetAdapter = 10;
            public const ushort OtherNetworkAdapter = 11;
            public const ushort IOSlot = 12;
            public const ushort IODevice = 13;
            public const ushort FloppyDrive = 14;
            public const ushort CDDrive = 15;
            public const ushort DVDdrive = 16;
            public const ushort SyntheticDiskDrive = 17;
            public const ushort Parallelport = 18;
            public const ushort USBController = 19;
            public const ushort GraphicsController = 20;
            public const ushort StorageExtent = 21;
            public const ushort VHD = 31;
            public const ushort Tape = 23;
            public const ushort OtherStorageDevice = 24;
            public const ushort FirewireController = 25;
            public const ushort PartitionableUnit = 26;
            public const ushort BasePartitionableUnit = 27;
            public const ushort PowerSupply = 28;
            public const ushort CoolingDevice = 29;
            public const ushort DisketteController = 1;
        }

        /// <summary>
        /// Hyper-V Resource Sub Types taken from
        /// https://msdn.microsoft.com/en-us/library/cc136791(v=vs.85).aspx
        /// </summary>
        private static class ResourceSubType
        {
            /// <summary>
            /// These strings are compared literally in the ResourceSubType clause of the resource
            /// pool query, so they must match the host's text exactly.
            /// </summary>
            public const string DisketteController = null;
            public const string DisketteDrive = "Microsoft Synthetic Diskette Drive";
            public const string ParallelSCSIHBA = "Microsoft:Hyper-V:Synthetic SCSI Controller";
            public const string IDEController = "Microsoft Emulated IDE Controller";
            public const string VHD = "Microsoft:Hyper-V:Virtual Hard Disk";
            public const string DiskPhysical = "Microsoft Physical Disk Drive";
            public const string DVDPhysical = "Microsoft Physical DVD Drive";
            public const string DVDSynthetic = "Microsoft Synthetic DVD Drive";
            public const string CDROMPhysical = "Microsoft Physical CD Drive";
            public const string CDROMSynthetic = "Microsoft Synthetic CD Drive";
            public const string EthernetSynthetic = "Microsoft:Hyper-V:Synthetic Ethernet Port";
            public const string DVDLogical = "Microsoft Virtual CD/DVD Disk";
            public const string ISOImage = "Microsoft ISO Image";
            public const string SyntheticDiskDrive = "Microsoft:Hyper-V:Synthetic Disk Drive";
            public const string DVD = "Microsoft Virtual DVD Disk";
            public const string VFD = "Microsoft Virtual Floppy Disk";
            public const string videoSynthetic = "Microsoft Synthetic Display Controller";
        }

        /// <summary>
        /// Mirrors the numeric ValueRole property of Msvm_SettingsDefineCapabilities. Only Default
        /// (0) is used here, to pick the default settings template among the capability
        /// associations.
        /// </summary>
        private enum ValueRole
        {
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3
        }

        /// <summary>
        /// Returns a default Msvm resource settings object for the given type and subtype by
        /// walking from the primordial resource pool to its allocation capabilities and then to the
        /// capability association whose ValueRole is Default. It returns null when the pool query
        /// does not give exactly one result or when no Default association is found. Callers treat
        /// the result as a template: they change or clone it and submit it through
        /// AddResourceSettings, and nothing is created on the host by this method alone.
        /// </summary>
        private static ManagementObject GetResourceAllocationSettingDataDefault(ManagementScope scope, ushort resourceType, string resourceSubType, string otherResourceType)
        {
            ManagementObject resourceAllocationSettings = null;
            string queryString = string.Format("select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = '{2}' and Primordial = true", resourceType, resourceSubType, otherResourceType);
            // The string built on the line above is always replaced by one of the two branches.
            // For example, SyntheticDiskDrive gives "ResourceType = '17' and ResourceSubType
            // ='Microsoft:Hyper-V:Synthetic Disk Drive' and OtherResourceType = null and
            // Primordial = true".
            if (resourceType == ResourceType.Other)
            {
                queryString = string.Format("select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType = null and OtherResourceType = {1} and Primordial = true", resourceType, otherResourceType);
            }
            else
            {
                queryString = string.Format("select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = null and Primordial = true", resourceType, resourceSubType);
            }

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
            {
                ManagementObjectCollection objectCollection = searcher.Get();

                // Requiring exactly one pool means that zero matches, or several ambiguous ones,
                // return null instead of a guess.
                if (objectCollection.Count == 1)
                {
                    foreach (ManagementObject res in objectCollection)
                    {
                        // Find the default AllocationCapabilities
                        foreach (ManagementObject allocationCapability in res.GetRelated("Msvm_AllocationCapabilities"))
                        {
                            // Each Msvm_SettingsDefineCapabilities association links the
                            // capability to one settings object (PartComponent) and labels it with
                            // a ValueRole such as Default, Minimum, Maximum or Increment.
                            foreach (ManagementObject settingsDefineCapability in allocationCapability.GetRelationships("Msvm_SettingsDefineCapabilities"))
                            {
                                // The break below leaves only this innermost loop, so the outer
                                // loops keep going, and a Default match found later overwrites an
                                // earlier one.
                                if (Convert.ToInt16(settingsDefineCapability["ValueRole"]) == (int)ValueRole.Default)
                                {
                                    // PartComponent holds a WMI object path in text form. Binding
                                    // it to a new ManagementObject in the same scope gives the
                                    // default settings instance that callers serialize.
                                    resourceAllocationSettings = new ManagementObject(scope, new ManagementPath(settingsDefineCapability["PartComponent"].ToString()), new ObjectGetOptions());
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return resourceAllocationSettings;
        }

        /// <summary>
        /// This method is used to create the ManagementScope object to be used for execution given a host.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="nameSpace"></param>
        /// <returns></returns>
        private static ManagementScope GetScope(Host host, string nameSpace)
        {
            // A local host gets a scope with no ConnectionOptions, so it runs under the current
            // process identity and is not connected here. The library connects it on first use.
            if (NetworkHelpers.IsLocalMachine(host.HostAddress))
            {
                return new ManagementScope(@"root\" + nameSpace);
            }
            else
            {
                ConnectionOptions options;
                options = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate
                };

                // When no connection details are given, the options keep no explicit credentials
                // and the remote call uses the current identity.
                if (host.HostConnectionDetails != null)
                {
                    // Credentials are sent as "Domain\Username". An empty Domain still leaves the
                    // leading backslash in the string.
                    options.Username = host.HostConnectionDetails.Domain + "\\" + host.HostConnectionDetails.Username;
                    options.Password = host.HostConnectionDetails.Password;
                }

                ManagementScope scope;
                // The scope path takes the form \\HostAddress\root\<namespace>, for example
                // \\host01\root\virtualization\v2.
                scope = new ManagementScope(@"\\" + host.HostAddress + @"\root\" + nameSpace, options);

                // Connecting at once makes an unreachable host or bad credentials fail inside
                // GetScope. CreateVirtualMachine depends on this to report connection errors
                // separately.
                scope.Connect();

                return scope;
            }
        }

        /// <summary>
        /// This method is used to return the logical drive details on a remote server
        /// </summary>
        /// <param name="hostDetails"></param>
        /// <returns></returns>
        internal static List<LogicalDrive> GetRemoteHostLogicalDrives(Host hostDetails)
        {
            // Lists the host's logical disks as LogicalDrive objects. Disks with no usable file
            // system are dropped, missing serials get fixed values by drive type, and a repeated
            // DeviceID is kept only once.
            List<LogicalDrive> drives = new List<LogicalDrive>();
            // Holds the DeviceIDs already added, so a second entry with the same ID, for example a
            // second "C:", is skipped.
            List<string> devicesDone = new List<string>();
            try
            {
                ManagementScope managementScope = null;
                managementScope = GetScope(hostDetails, "cimv2");
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_LogicalDisk");

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, query))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        LogicalDrive drive = new LogicalDrive();
                        // These first fields are filled for every disk, but the drive object is
                        // thrown away unless it passes the file system check below.
                        if (queryObj["Description"] != null)
                        {
                            drive.Description = queryObj["Description"].ToString();
                        }
                        if (queryObj["DeviceID"] != null)
                        {
                            drive.DeviceId = queryObj["DeviceID"].ToString();
                        }
                        if (queryObj["DriveType"] != null)
                        {
                            // DriveType comes back as an unsigned integer. It is parsed from its
                            // string form into the DriveTypes enum, and the raw number is also
                            // kept as text in DriveType.
                            drive.DriveTypeId = (DriveTypes)System.UInt32.Parse(queryObj["DriveType"].ToString());
                        }
                        if (queryObj["DriveType"] != null)
                        {
                            drive.DriveType = queryObj["DriveType"].ToString();
                        }
                        if (queryObj["FileSystem"] != null)
                        {
                            drive.FileSystem = queryObj["FileSystem"].ToString();
                        }
                        // A disk is kept only when FileSystem is non-empty and does not contain
                        // "csc-cache" in any letter case. IndexOf returns -1 when there is no
                        // match, so "<= -1" means "not found".
                        if (queryObj["FileSystem"] != null && queryObj["FileSystem"].ToString() != "" &&
                           (queryObj["FileSystem"].ToString().IndexOf("csc-cache", StringComparison.OrdinalIgnoreCase) <= -1))
                        {
                            if (queryObj["FreeSpace"] != null)
                            {
                                drive.FreeSpace = queryObj["FreeSpace"].ToString();
                            }
                            if (queryObj["Name"] != null)
                            {
                                drive.Name = queryObj["Name"].ToString();
                            }
                            if (queryObj["Size"] != null)
                            {
                                drive.Size = queryObj["Size"].ToString();
                            }
                            if (queryObj["VolumeName"] != null)
                            {
                                drive.VolumeName = queryObj["VolumeName"].ToString();
                            }
                            if (queryObj["VolumeSerialNumber"] != null)
                            {
                                drive.VolumeSerialNumber = queryObj["VolumeSerialNumber"].ToString();
                            }

                            // Set device id for special cases
                            // Network share devices don't currently have a device id so we are generating it ourselves.
                            if (drive.VolumeSerialNumber == null || drive.VolumeSerialNumber == "")
                            {
                                // The three checks run in turn, and each one only fills a serial
                                // that is still empty. A network drive with no serial gets
                                // "FFFFFFFF", and the later checks then see it as already set.
                                if (drive.DriveTypeId == DriveTypes.NetworkDrive)
                                {
                                    drive.VolumeSerialNumber = "FFFFFFFF";
                                }
                            }
                            // Local disks with an empty serial get their own fixed value, so they
                            // can be told apart from network and removable drives.
                            if (drive.VolumeSerialNumber == null || drive.VolumeSerialNumber == "")
                            {
                                if (drive.DriveTypeId == DriveTypes.LocalDisk)
                                {
                                    drive.VolumeSerialNumber = "FFFFFFFE";
                                }
                            }
                            // Removable disks get the last fixed value. Any other drive type with
                            // no serial keeps a null or empty VolumeSerialNumber.
                            if (drive.VolumeSerialNumber == null || drive.VolumeSerialNumber == "")
                            {
                                if (drive.DriveTypeId == DriveTypes.RemovableDisk)
                                {
                                    drive.VolumeSerialNumber = "FFFFFFFD";
                                }
                            }
                            // The first drive seen with a given DeviceId wins, and later
                            // duplicates are dropped even if their other fields differ.
                            if (!devicesDone.Contains(drive.DeviceId))
                            {
                                devicesDone.Add(drive.DeviceId);
                                drives.Add(drive);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any failure, including a connection failure from GetScope or a parse error,
                // reaches the caller only as a WmiException that wraps the original exception.
                throw new WmiException(err);
            }

            return drives;
        }

        /// <summary>
        /// This method is used to return the operating system type on a host
        /// </summary>
        /// <param name="hostDetails"></param>
        /// <returns></returns>
        internal static HostOperatingSystemTypes GetRemoteHostOperatingSystemType(Host hostDetails)
        {
            // Stays Unknown when the query returns no instances. With several instances, the last
            // one read decides the result.
            HostOperatingSystemTypes operatingSystemType = HostOperatingSystemTypes.Unknown;
            try
            {
                ManagementScope managementScope = null;
                managementScope = GetScope(hostDetails, "cimv2");
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, query))
                {
                    using (ManagementObjectCollection queryObjs = searcher.Get())
                    {
                        foreach (ManagementObject queryObj in queryObjs)
                        {
                            // Version is read without a null check. A missing value throws, and
                            // the catch below wraps that exception.
                            string version = queryObj["Version"].ToString();
                            // Prefixes are tested from most to least specific. "10.0.16299" must
                            // be checked before the general "10.0", or a version such as
                            // "10.0.16299.15" would map to WindowsServer2016 instead of
                            // WindowsServerBuild1709.
                            if (version.StartsWith("6.1"))
                            {
                                operatingSystemType = HostOperatingSystemTypes.WindowsServer2008R2;
                            }
                            else if (version.StartsWith("6.2"))
                            {
                                operatingSystemType = HostOperatingSystemTypes.WindowsServer2012;
                            }
                            else if (version.StartsWith("6.3"))
                            {
                                operatingSystemType = HostOperatingSystemTypes.WindowsServer2012R2;
                            }
                            else if (version.StartsWith("10.0.16299"))
                            {
                                operatingSystemType = HostOperatingSystemTypes.WindowsServerBuild1709;
                            }
                            else if (version.StartsWith("10.0"))
                            {
                                operatingSystemType = HostOperatingSystemTypes.WindowsServer2016;
                            }
                            else
                            {
                                // Any version that matches none of the prefixes, for example
                                // "6.0.6002", is reported as UnsupportedWindowsServer instead of
                                // Unknown.
                                operatingSystemType = HostOperatingSystemTypes.UnsupportedWindowsServer;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw new WmiException(err);
            }

            return operatingSystemType;
        }

        /// <summary>
        /// This method is used to add a VHD to a VM
        /// </summary>
        /// <param name="vmId">The VM identifier</param>
        /// <param name="useScsiController">Whether the disk should be added to a SCSI controller instead of an IDE</param>
        /// <param name="vhdPath">The path of the VHD</param>
        /// <param name="hostDetails">The host</param>
        /// <param name="diskAddress">The disk address</param>
        /// <param name="diskControllerId">The disk controller id number to use for the attachment</param>
        /// <param name="scsiLun">Number of the logical unit on the SCSI controller</param>
        internal static void AddVhdToVm(string vmId, bool useScsiController, string vhdPath, Host hostDetails, int diskAddress, int diskControllerId, int scsiLun)
        {
            try
            {
                // The VHD is attached in two AddResourceSettings calls: first a synthetic disk
                // drive on the chosen controller, then a VHD resource whose Parent is that new
                // drive. The order matters because the second call needs the path of the drive
                // created by the first.
                ManagementScope managementScope = GetScope(hostDetails, "virtualization\\v2");
                // The service class path is built from HostName, while the scope from GetScope is
                // built from HostAddress.
                using (ManagementClass managementService = new ManagementClass(managementScope, new ManagementPath(@"\\" + hostDetails.HostName + @"\root\virtualization\v2:Msvm_VirtualSystemManagementService"), new ObjectGetOptions()))
                {
                    ManagementObject systemService = null;
                    // GetInstances is enumerated only to take the first service instance, which
                    // then performs every InvokeMethod call below.
                    foreach (ManagementObject service in managementService.GetInstances())
                    {
                        systemService = service;
                        // Since there should only be 1 instance of this object, exit after enumerating once.
                        break;
                    }

                    using (systemService)
                    {
                        using (ManagementObject targetVM = WmiUtilities.GetVirtualMachine(vmId, managementScope))
                        {
                            using (ManagementObject VMSettings = WmiUtilities.GetVirtualMachineSettings(targetVM))
                            {
                                // #############################################
                                // Create the synthetic disk drive resource
                                // ##################################################################
                                using (ManagementObject newDiskResource = GetResourceAllocationSettingDataDefault(managementScope, ResourceType.SyntheticDiskDrive, ResourceSubType.SyntheticDiskDrive, ""))
                                {
                                    // The parameters come from the service class's method
                                    // definition, and the same object is filled again for the
                                    // second call further down.
                                    using (ManagementBaseObject inParams = managementService.GetMethodParameters("AddResourceSettings"))
                                    {
                                        // A clone is changed instead of the template, so the
                                        // default settings object fetched from the pool keeps its
                                        // values.
                                        using (ManagementObject newDiskResourceSettings = (ManagementObject)newDiskResource.Clone())
                                        {
                                            ManagementObject ideController = null;
                                            // All resource settings of the VM are searched for the
                                            // controller that the new drive will hang from.
                                            ManagementObjectCollection VMOjectCollection = VMSettings.GetRelated("Msvm_ResourceAllocationSettingData");
                                            string ideControllerName = "";
                                            // Example: diskControllerId 0 on the IDE path gives
                                            // "IDE Controller 0", and diskControllerId 2 on the
                                            // SCSI path gives "Lannoto SCSI Controller 2".
                                            if (useScsiController)
                                            {
                                                ideControllerName = string.Format("Lannoto SCSI Controller {0}", diskControllerId);
                                            }
                                            else
                                            {
                                                ideControllerName = string.Format("IDE Controller {0}", diskControllerId);
                                            }
                                            // AddressOnParent is the drive's slot on the
                                            // controller, taken directly from diskAddress.
                                            newDiskResourceSettings.SetPropertyValue("AddressOnParent", diskAddress);
                                            foreach (ManagementBaseObject obj in VMOjectCollection)
                                            {
                                                // On the SCSI path only an exact ElementName match
                                                // counts, so the controller must have been created
                                                // earlier by AddScsiController with the same number,
                                                // which gives it the name "Lannoto SCSI Controller
                                                // {n}".
                                                if (useScsiController)
                                                {
                                                    if (obj.GetPropertyValue("ElementName").ToString() != ideControllerName)
                                                    {
                                                        continue;
                                                    }

                                                    ideController = (ManagementObject)obj;
                                                    break;
                                                }

                                                // The IDE path does not use ideControllerName. It
                                                // matches any IDE controller (ResourceType 5) whose
                                                // ElementName contains the controller number as
                                                // text.
                                                if (int.Parse(obj.GetPropertyValue("ResourceType").ToString()) == ResourceType.IDEController && obj.GetPropertyValue("ElementName").ToString().Contains(diskControllerId.ToString()))
                                                {
                                                    ideController = (ManagementObject)obj;
                                                    break;
                                                }
                                            }
                                            // Parent receives the controller object that was
                                            // found. If no controller matched, the value set here
                                            // is null.
                                            newDiskResourceSettings.SetPropertyValue("Parent", ideController);

                                            // AffectedConfiguration is set to the VM object.
                                            // ResourceSettings carries the drive settings as an
                                            // embedded-instance string in WmiDtd20 format, inside
                                            // a one-element array.
                                            inParams["AffectedConfiguration"] = targetVM;
                                            inParams["ResourceSettings"] = new string[] { newDiskResourceSettings.GetText(TextFormat.WmiDtd20) };
                                            using (ManagementBaseObject result = systemService.InvokeMethod("AddResourceSettings", inParams, null))
                                            {
                                                WmiUtilities.ValidateOutput(result, managementScope, true, true);

                                                // ResultingResourceSettings holds the path of each
                                                // created resource. Element 0 is the new disk drive,
                                                // and Get loads its properties so it can be used as
                                                // the VHD's Parent.
                                                ManagementObject resultingDisk = new ManagementObject(managementScope, new ManagementPath(((string[])result["ResultingResourceSettings"])[0]), new ObjectGetOptions());
                                                resultingDisk.Get();

                                                // ##################################################################
                                                // Create the actual vhd resource for the VM
                                                // #############################################
                                                ManagementObject vhdSettings = (ManagementObject)GetResourceAllocationSettingDataDefault(managementScope, ResourceType.VHD, ResourceSubType.VHD, "").Clone();
                                                // This uses a fresh clone of the default VHD
                                                // template. Parent ties the VHD to the disk drive
                                                // just created, and HostResource holds the image
                                                // path as a one-element array.
                                                vhdSettings.SetPropertyValue("Parent", resultingDisk);
                                                vhdSettings.SetPropertyValue("HostResource", new string[] { vhdPath });

                                                // The same inParams object is reused: both fields
                                                // are overwritten so that the second call submits
                                                // the VHD settings instead of the drive settings.
                                                inParams["AffectedConfiguration"] = targetVM;
                                                inParams["ResourceSettings"] = new string[] { vhdSettings.GetText(TextFormat.WmiDtd20) };
                                                using (ManagementBaseObject resultVHD = systemService.InvokeMethod("AddResourceSettings", inParams, null))
                                                {
                                                    WmiUtilities.ValidateOutput(resultVHD, managementScope, true, true);
                                                } // using (ManagementBaseObject resultVHD
                                            } // using (ManagementBaseObject result
                                        } // using (ManagementObject newDiskResourceSettings
                                    } // using (ManagementBaseObject inParams
                                } // using (ManagementObject newDiskResource
                            } // using (ManagementObject VMSettings
                        } // using (ManagementObject targetVM
                    } // using (systemService
                } // using (ManagementClass managementService
            } // try
            catch (Exception err)
            {
                // A failure in either step is wrapped here. If the second call fails, the drive
                // added by the first call is not removed by this method.
                throw new WmiException(err);
            }
        }

        /// <summary>
        /// This method is used to add a network adapter to the VM
        /// </summary>
        /// <param name="vmId">The VM identifier</param>
        /// <param name="hostDetails">The host</param>
        internal static void AddNetworkAdapter(string vmId, Host hostDetails)
        {
            try
            {
                ManagementScope managementScope = GetScope(hostDetails, "virtualization\\v2");
                // Unlike AddVhdToVm, the service class path here is relative and resolves against
                // the scope.
                using (ManagementClass managementService = new ManagementClass(managementScope, new ManagementPath(@"root\virtualization\v2:Msvm_VirtualSystemManagementService"), new ObjectGetOptions()))
                {
                    ManagementObject systemService = null;
                    foreach (ManagementObject service in managementService.GetInstances())
                    {
                        systemService = service;
                        // Since there should only be 1 instance of this object, exit after enumerating once.
                        break;
                    }

                    using (systemService)
                    {
                        using (ManagementObject targetVM = WmiUtilities.GetVirtualMachine(vmId, managementScope))
                        {
                            using (ManagementObject VMSettings = WmiUtilities.GetVirtualMachineSettings(targetVM))
                            {
                                // #############################################
                                // Create the network adapter resource
                                // ##################################################################
                                using (ManagementObject newNetworkResource = GetResourceAllocationSettingDataDefault(managementScope, ResourceType.EthernetAdapter, ResourceSubType.EthernetSynthetic, ""))
                                {
                                    using (ManagementBaseObject inParams = managementService.GetMethodParameters("AddResourceSettings"))
                                    {
                                        // Here the template itself is changed, with no clone. It
                                        // receives a new brace-wrapped GUID as its only
                                        // VirtualSystemIdentifiers entry, so each call adds an
                                        // adapter with a different identifier.
                                        newNetworkResource.SetPropertyValue("VirtualSystemIdentifiers", new string[1] { "{" + System.Guid.NewGuid().ToString() + "}" });
                                        // Every adapter added here gets the same ElementName, so
                                        // that name alone cannot tell several such adapters apart.
                                        newNetworkResource.SetPropertyValue("ElementName", "Lannoto Network Adapter");
                                        inParams["AffectedConfiguration"] = targetVM;
                                        inParams["ResourceSettings"] = new string[] { newNetworkResource.GetText(TextFormat.WmiDtd20) };
                                        // The adapter is only added to the VM's configuration.
                                        // Nothing here connects it to a virtual switch.
                                        using (ManagementBaseObject result = systemService.InvokeMethod("AddResourceSettings", inParams, null))
                                        {
                                            WmiUtilities.ValidateOutput(result, managementScope, true, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw new WmiException(err);
            }
        }

        /// <summary>
        /// This method is used to add a SCSI controller to the VM
        /// </summary>
        /// <param name="vmId">The VM identifier</param>
        /// <param name="hostDetails">The host</param>
        /// <param name="scsiBusNumber">SCSI controller number on the VM, starts at 0</param>
        internal static void AddScsiController(string vmId, Host hostDetails, int scsiBusNumber)
        {
            try
            {
                ManagementScope managementScope = GetScope(hostDetails, "virtualization\\v2");
                using (ManagementClass managementService = new ManagementClass(managementScope, new ManagementPath(@"root\virtualization\v2:Msvm_VirtualSystemManagementService"), new ObjectGetOptions()))
                {
                    ManagementObject systemService = null;
                    foreach (ManagementObject service in managementService.GetInstances())
                    {
                        systemService = service;
                        // Since there should only be 1 instance of this object, exit after enumerating once.
                        break;
                    }

                    using (systemService)
                    {
                        using (ManagementObject targetVM = WmiUtilities.GetVirtualMachine(vmId, managementScope))
                        {
                            using (ManagementObject VMSettings = WmiUtilities.GetVirtualMachineSettings(targetVM))
                            {
                                // #############################################
                                // Create the SCSI controller resource
                                // ##################################################################
                                using (ManagementObject newScsiControllerResource = GetResourceAllocationSettingDataDefault(managementScope, ResourceType.ParallelSCSIHBA, ResourceSubType.ParallelSCSIHBA, ""))
                                {
                                    using (ManagementBaseObject inParams = managementService.GetMethodParameters("AddResourceSettings"))
                                    {
                                        // Like the network adapter, the controller gets a new
                                        // brace-wrapped GUID identifier on each call.
                                        newScsiControllerResource.SetPropertyValue("VirtualSystemIdentifiers", new string[1] { "{" + System.Guid.NewGuid().ToString() + "}" });
                                        // This name is the key AddVhdToVm looks for; for example
                                        // scsiBusNumber 1 gives "Lannoto SCSI Controller 1", so
                                        // both sides must use the same format string.
                                        newScsiControllerResource.SetPropertyValue("ElementName", string.Format("Lannoto SCSI Controller {0}", scsiBusNumber));
                                        inParams["AffectedConfiguration"] = targetVM;
                                        inParams["ResourceSettings"] = new string[] { newScsiControllerResource.GetText(TextFormat.WmiDtd20) };
                                        // Calling this twice with the same scsiBusNumber adds two
                                        // controllers with the same ElementName. AddVhdToVm then
                                        // picks whichever of them it enumerates first.
                                        using (ManagementBaseObject result = systemService.InvokeMethod("AddResourceSettings", inParams, null))
                                        {
                                            WmiUtilities.ValidateOutput(result, managementScope, true, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw new WmiException(err);
            }
        }

        /// <summary>
        /// This method is used to modify a virtual machines memory configuration
        /// </summary>
        /// <param name="vmId">The VM identifier</param>
        /// <param name="memorySize">The amount of memory which is to be allocated to the VM</param>
        /// <param name="hostDetails">The host</param>
        private static void ModifyVmMemory(string vmId, int memorySize, Host hostDetails)
        {
            try
            {
                ManagementScope managementScope = GetScope(hostDetails, "virtualization\\v2");
                using (ManagementClass managementService = new ManagementClass(managementScope, new ManagementPath(@"root\virtualization\v2:Msvm_VirtualSystemManagementService"), new ObjectGetOptions()))
                {
                    ManagementObject systemService = null;
                    foreach (ManagementObject service in managementService.GetInstances())
                    {
                        systemService = service;
                        // Since there should only be 1 instance of this object, exit after enumerating once.
                        break;
                    }

                    using (systemService)
                    {
                        using (ManagementObject targetVM = WmiUtilities.GetVirtualMachine(vmId, managementScope))
                        {
                            using (ManagementObject VMSettings = WmiUtilities.GetVirtualMachineSettings(targetVM))
                            {
                                using (ManagementBaseObject inParams = managementService.GetMethodParameters("ModifyResourceSettings"))
                                {
                                    // The loop body always ends in break, so only the first
                                    // Msvm_MemorySettingData is changed. If there is none, the
                                    // method returns without doing anything or raising an error.
                                    foreach (ManagementBaseObject objVMMemory in VMSettings.GetRelated("Msvm_MemorySettingData"))
                                    {
                                        // VirtualQuantity is set straight from memorySize, with no
                                        // conversion or range check in this method.
                                        objVMMemory.SetPropertyValue("VirtualQuantity", memorySize);
                                        objVMMemory.SetPropertyValue("DynamicMemoryEnabled", true);
                                        // ModifyResourceSettings receives only the changed memory
                                        // settings as an embedded-instance string. No
                                        // AffectedConfiguration is set, because the settings
                                        // object already belongs to the VM.
                                        inParams["ResourceSettings"] = new string[1] { objVMMemory.GetText(TextFormat.WmiDtd20) };
                                        using (ManagementBaseObject result = systemService.InvokeMethod("ModifyResourceSettings", inParams, null))
                                        {
                                            WmiUtilities.ValidateOutput(result, managementScope, true, true);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // When this runs from CreateVirtualMachine, the WmiException thrown here is caught
                // again by that method's outer catch and wrapped a second time.
                throw new WmiException(err);
            }
        }

        /// <summary>
        /// This method is used to create a VM
        /// </summary>
        /// <param name="vmName">The name or identifier for the new VM</param>
        /// <param name="memorySize">The amount of memory which is to be allocated to the VM</param>
        /// <param name="gen2Vm">Determines whether or not to create a Generation 2 VM</param>
        /// <param name="hostDetails">The host</param>
        internal static string CreateVirtualMachine(string vmName, string vmPath, int memorySize, bool gen2Vm, Host hostDetails)
        {

            ManagementScope scope;
            try
            {
                // Connection errors are kept apart from the rest: they are wrapped with the "CONN"
                // marker, while any later error gets the plain WmiException wrapper below.
                scope = GetScope(hostDetails, "virtualization\\v2");
            }
            catch (Exception err2)
            {
                throw new WmiException("CONN", err2);
            }


            try
            {
                using (ManagementClass managementService = new ManagementClass(scope, new ManagementPath(@"\\" + hostDetails.HostName + @"\root\virtualization\v2:Msvm_VirtualSystemManagementService"), new ObjectGetOptions()))
                {

                    // First we need to create an object for the new VM
                    using (ManagementClass VMSettingsService = new ManagementClass(scope, new ManagementPath(@"\\" + hostDetails.HostName + @"\root\virtualization\v2:Msvm_VirtualSystemSettingData"), new ObjectGetOptions()))
                    {
                        // The name, NUMA flag and configuration folder are set on the
                        // Msvm_VirtualSystemSettingData class object before CreateInstance, so the
                        // instance it creates starts with these values.
                        VMSettingsService["ElementName"] = vmName;
                        VMSettingsService["VirtualNumaEnabled"] = false;
                        
                        
                        VMSettingsService["ConfigurationDataRoot"] = vmPath;

                        // Now create it on the target
                        using (ManagementObject VMSSD = VMSettingsService.CreateInstance())
                        {
                            // Only the generation 2 path sets a VirtualSystemSubtype. Otherwise
                            // the host's default subtype is used, and for generation 2 Secure Boot
                            // is switched off.
                            if (gen2Vm)
                            {

                                VMSSD["SecureBootEnabled"] = false;
                                VMSSD["VirtualSystemSubtype"] = "Microsoft:Hyper-V:SubType:2";
                            }
                           
                           
                            ManagementObject systemService = null;
                            foreach (ManagementObject service in managementService.GetInstances())
                            {
                                systemService = service;
                                // Since there should only be 1 instance of this object, exit after enumerating once.
                                break;
                            }

                            using (systemService)
                            {
                                using (ManagementBaseObject inParams = managementService.GetMethodParameters("DefineSystem"))
                                {
                                    // The settings instance is passed as one embedded-instance
                                    // string in CimDtd20 format, not as an array as in the
                                    // AddResourceSettings calls.
                                    inParams["SystemSettings"] = VMSSD.GetText(TextFormat.CimDtd20);
                                    using (ManagementBaseObject result = systemService.InvokeMethod("DefineSystem", inParams, null))
                                    {

                                        WmiUtilities.ValidateOutput(result, scope, true, true);
                                        // ResultingSystem is read only after ValidateOutput has
                                        // been called on the result, and it holds the WMI path of
                                        // the new VM's computer system object.
                                        string vmResultingSystem = (string)result["ResultingSystem"];

                                        ManagementObject vmCreated = new ManagementObject(scope, new ManagementPath(vmResultingSystem), new ObjectGetOptions());
                                        vmCreated.Get();
                                        // The Name property of the created system is what the
                                        // method returns and what ModifyVmMemory uses to find the
                                        // VM again. It is not necessarily the vmName given as
                                        // input.
                                        string vmName2 = vmCreated.GetPropertyValue("Name").ToString();


                                        // ModifyVmMemory opens its own scope with GetScope. If it
                                        // fails, the VM stays defined on the host, but this method
                                        // throws instead of returning its Name.
                                        ModifyVmMemory(vmName2, memorySize, hostDetails);
                                        return vmName2;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw new WmiException(err);
            }
        }
    }
}
