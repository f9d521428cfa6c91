using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// Virtual machines of one host that were just configured for backup automatically.
    /// </summary>
    public class DataTransferAutoConfigEventArgs : EventArgs
    {
        public List<string> VirtualMachinesSystemIds { get; private set; }

        public string HostId { get; private set; }

        public DataTransferAutoConfigEventArgs(List<string> virtualMachinesSystemIds, string hostId)
        {
            VirtualMachinesSystemIds = virtualMachinesSystemIds;
            HostId = hostId;
        }
    }
}
