using System;
using System.Linq;
using System.Management;
using System.Xml;
using Lannoto.Common.Utils.AltEnvironment;
using Lannoto.Providers.HostManagement.Helpers;
using Lannoto.Providers.HyperV.Utilities;

namespace Lannoto.Providers.HyperV
{
    /// <summary>
    /// Finds Hyper-V computer systems, their devices and services in the WMI virtualization
    /// namespace, and reads the parent of a virtual hard disk. A null scope means the local
    /// virtualization namespace from WmiNamespace.
    /// </summary>
    public static class VirtualMachineSettings
    {
        /// <summary>
        /// The Msvm_ComputerSystem whose Name is vmGuid, or null when there is none.
        /// </summary>
        public static ManagementObject GetTargetComputerByGuid(string vmGuid, ManagementScope scope)
        {
            return GetComputerSystemByName(vmGuid, scope);
        }

        /// <summary>
        /// The Msvm_ComputerSystem whose Name is machineName (a VM's GUID, or the host's own
        /// machine name for the host system), or null when there is none.
        /// </summary>
        public static ManagementObject GetVirtualMachine(string machineName, ManagementScope scope)
        {
            return GetComputerSystemByName(machineName, scope);
        }

        public static ManagementObject GetVirtualMachineManagementService(ManagementScope scope)
        {
            return WmiBase.GetServiceObject(scope ?? DefaultScope(), "Msvm_VirtualSystemManagementService");
        }

        /// <summary>
        /// The device of class deviceClassName, linked to the system machineName through
        /// Msvm_SystemDevice, whose ElementName is deviceObjectElementName (ignoring case); null
        /// when the system or the device is not found.
        /// </summary>
        public static ManagementObject GetSystemDevice(string deviceClassName, string deviceObjectElementName, string machineName, ManagementScope scope)
        {
            using (ManagementObject system = GetComputerSystemByName(machineName, scope))
            {
                if (system == null)
                {
                    return null;
                }

                using (ManagementObjectCollection devices = system.GetRelated(deviceClassName, "Msvm_SystemDevice", null, null, null, null, false, null))
                {
                    return devices.Cast<ManagementObject>().FirstOrDefault(device =>
                        string.Equals(device["ElementName"]?.ToString(), deviceObjectElementName, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// The parent path recorded in a differencing disk, or an empty string for a disk without
        /// a parent. Read through Msvm_ImageManagementService: GetVirtualHardDiskSettingData from
        /// Windows Server 2012 R2 on, GetVirtualHardDiskInfo before it. force is not used by the
        /// read.
        /// </summary>
        public static string GetParentVirtualHardDisk(string vhdPath, bool force)
        {
            bool v2 = EnvironmentInfo.Version.IsWindows2012R2OrAbove();
            var scope = new ManagementScope(v2 ? WmiNamespace.VirtualizationV2 : WmiNamespace.VirtualizationV1);
            string methodName = v2 ? "GetVirtualHardDiskSettingData" : "GetVirtualHardDiskInfo";

            using (ManagementObject service = WmiBase.GetServiceObject(scope, "Msvm_ImageManagementService"))
            using (ManagementBaseObject inParameters = service.GetMethodParameters(methodName))
            {
                inParameters["Path"] = vhdPath;
                using (ManagementBaseObject outParameters = service.InvokeMethod(methodName, inParameters, null))
                {
                    if (outParameters == null)
                    {
                        throw new Exception("Unable to get parent for " + vhdPath + ". No result from " + methodName);
                    }

                    WmiBase.ValidateOutput(outParameters, scope);

                    string settings = (v2 ? outParameters["SettingData"] : outParameters["Info"])?.ToString();
                    var document = new XmlDocument { XmlResolver = null };
                    document.LoadXml(settings);
                    XmlNode parentPathNode = document.SelectSingleNode("//PROPERTY[@NAME = 'ParentPath']/VALUE/child::text()");
                    return parentPathNode == null ? string.Empty : parentPathNode.Value;
                }
            }
        }

        /// <summary>
        /// The configuration version (Msvm_VirtualSystemSettingData.Version) of the realized
        /// settings of the virtual machine vmId, or null when it cannot be read.
        /// </summary>
        public static string GetVmConfigurationVersion(string vmId)
        {
            try
            {
                string query = "select * from Msvm_VirtualSystemSettingData where VirtualSystemType = 'Microsoft:Hyper-V:System:Realized' and VirtualSystemIdentifier = '"
                    + vmId.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                using (var searcher = new ManagementObjectSearcher(DefaultScope(), new ObjectQuery(query)))
                using (ManagementObjectCollection settings = searcher.Get())
                {
                    return settings.Cast<ManagementObject>().Select(setting => setting["Version"]?.ToString()).FirstOrDefault();
                }
            }
            catch (ManagementException)
            {
                return null;
            }
        }

        /// <summary>
        /// The virtual machine configuration versions this host supports: the Version of each
        /// Msvm_VirtualSystemSettingData that Msvm_VirtualSystemManagementCapabilities defines.
        /// Throws ManagementException where the host has no such query (before the V2 namespace).
        /// </summary>
        public static System.Collections.Generic.List<string> GetHyperVSupportedVmConfigVersions()
        {
            var scope = new ManagementScope(@"\\.\" + WmiNamespace.VirtualizationV2);
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("select * from Msvm_VirtualSystemManagementCapabilities")))
            using (ManagementObjectCollection capabilities = searcher.Get())
            {
                return capabilities.Cast<ManagementObject>()
                    .SelectMany(capability => capability.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineCapabilities", null, null, null, null, false, null).Cast<ManagementObject>())
                    .Select(setting => setting["Version"]?.ToString())
                    .Where(version => !string.IsNullOrEmpty(version))
                    .Distinct()
                    .ToList();
            }
        }

        private static ManagementObject GetComputerSystemByName(string name, ManagementScope scope)
        {
            string query = "select * from Msvm_ComputerSystem where Name = '" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            using (var searcher = new ManagementObjectSearcher(scope ?? DefaultScope(), new ObjectQuery(query)))
            using (ManagementObjectCollection systems = searcher.Get())
            {
                return systems.Cast<ManagementObject>().FirstOrDefault();
            }
        }

        private static ManagementScope DefaultScope()
        {
            return new ManagementScope(@"\\.\" + WmiNamespace.GetVirtualizationNamespace());
        }
    }
}
