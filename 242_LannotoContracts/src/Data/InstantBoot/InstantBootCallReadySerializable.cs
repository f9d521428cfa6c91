/*
 * Wire form of an instant boot call result. It has the same five members as the event arguments
 * but no constructor, so it is filled through its setters.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using Messages;
    using System.Runtime.Serialization;

    [DataContract]
    public class InstantBootCallReadySerializable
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
    }
}
