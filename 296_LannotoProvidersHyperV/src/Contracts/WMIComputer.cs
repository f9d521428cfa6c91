using System;
using System.Management;

namespace Lannoto.Providers.HyperV.Contracts
{
    /// <summary>
    /// One Msvm_ComputerSystem instance: a virtual machine, or the Hyper-V host itself.
    /// </summary>
    public class WMIComputer
    {
        public string Name; // the VM's GUID, or the host's machine name
        public string ElementName;
        public string Description;

        /// <summary>
        /// The host describes itself as the hosting computer system; virtual machines describe
        /// themselves as virtual machines.
        /// </summary>
        public bool IsHost
        {
            get
            {
                return Description != null && Description.IndexOf("Hosting Computer System", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public override string ToString()
        {
            return ElementName + " :: " + Name;
        }

        public WMIComputer(ManagementObject obj)
        {
            Name = obj["Name"].ToString();
            ElementName = obj["ElementName"]?.ToString();
            Description = obj["Description"]?.ToString();
        }
    }
}
