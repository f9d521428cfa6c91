/*
 * Result of installing a VSS agent for one virtual machine on one host: the outcome, a log in
 * Details and an optional error. Every member is serialized. One constructor leaves out the error
 * and the other takes it.
 */
namespace Lannoto.Contracts.Data.Installers
{
    using Messages;
    using System.Runtime.Serialization;

    [DataContract]
    public class VssAgentInstallCompletedSerializable
    {
        [DataMember]
        public bool Outcome { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Human readable log of commands run successfully or unsuccessfully.
        /// </summary>
        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public ErrorMessage Error { get; set; }


        /// <summary>
        /// Details starts empty, and Error stays null.
        /// </summary>
        public VssAgentInstallCompletedSerializable(string hostId, string virtualMachineSystemId, bool outcome)
        {
            HostId = hostId;
            VirtualMachineSystemId = virtualMachineSystemId;
            Outcome = outcome;
            Details = string.Empty;
        }

        /// <summary>
        /// Details is not set here and stays null unless assigned later, so a reader should treat
        /// null and empty alike as no log.
        /// </summary>
        public VssAgentInstallCompletedSerializable(string hostId, string virtualMachineSystemId, bool outcome, ErrorMessage errorMessage)
        {
            HostId = hostId;
            VirtualMachineSystemId = virtualMachineSystemId;
            Outcome = outcome;
            Error = errorMessage;
        }
    }
}
