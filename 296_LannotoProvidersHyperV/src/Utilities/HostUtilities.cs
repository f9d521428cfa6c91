using System;
using System.Management;

namespace Lannoto.Providers.HyperV.Utilities
{
    public class HostUtilities
    {
        /// <summary>
        /// Gets a host system device specified by its class name and object element name.
        /// </summary>
        /// <param name="deviceClassName">Class name of the device.</param>
        /// <param name="deviceObjectElementName">Wmi object name of the device.</param>
        /// <param name="scope">The scope to run the query in, if null then will use WmiNamespace.GetVirtualizationNamespace().</param>
        public static ManagementObject GetHostSystemDevice(string deviceClassName, string deviceObjectElementName, ManagementScope scope)
        {
            // The local machine name selects which host system's device is returned.
            string machineName = Environment.MachineName;

            return VirtualMachineSettings.GetSystemDevice(deviceClassName, deviceObjectElementName, machineName, scope);
        }

        /// <summary>
        /// Gets the host computer system on the local host.
        /// This is the Win32 Instance representing the computer (e.g MSVM_ComputerSystem.Name = 'SomeMachine')
        /// </summary>
        /// <param name="scope">The scope to run the query in, if null then will use WmiNamespace.GetVirtualizationNamespace().</param>
        public static ManagementObject GetHostComputerSystem(ManagementScope scope)
        {
            // The host computer system is the virtualization instance whose Name is the local
            // machine name.
            return VirtualMachineSettings.GetVirtualMachine(Environment.MachineName, scope);
        }
    }
}
