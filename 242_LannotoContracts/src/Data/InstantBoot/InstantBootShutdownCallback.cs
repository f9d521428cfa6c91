/*
 * Reports a shutdown in an instant boot session, naming the session, the virtual machine and the
 * cluster. ShutdownFailure marks a failed shutdown.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using System.Runtime.Serialization;

    [DataContract]
    public class InstantBootShutdownCallback
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public string VmSystemId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public bool ShutdownFailure { get; set; }
    }
}
