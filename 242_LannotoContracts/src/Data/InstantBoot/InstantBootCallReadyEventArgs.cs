/*
 * Event arguments raised when an instant boot call is ready. They name the session, the cluster
 * and the virtual machine, and say whether the call succeeded.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using Messages;
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class InstantBootCallReadyEventArgs : EventArgs
    {
        [DataMember]
        public string ActiveInstantBootSessionId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public ErrorMessage ErrorMessage { get; set; }


        /// <summary>
        /// errorMessage defaults to null, so a caller can leave it out. Nothing here checks that
        /// Success and the presence of an error agree.
        /// </summary>
        public InstantBootCallReadyEventArgs(string activeInstantBootSessionId, string clusterId, string virtualMachineSystemId, bool success, ErrorMessage errorMessage = null)
        {
            this.ActiveInstantBootSessionId = activeInstantBootSessionId;
            this.ClusterId = clusterId;
            this.VirtualMachineSystemId = virtualMachineSystemId;
            this.Success = success;
            this.ErrorMessage = errorMessage;
        }
    }
}
