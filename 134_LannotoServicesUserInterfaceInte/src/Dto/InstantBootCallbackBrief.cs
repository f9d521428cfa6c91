/*
 * Data contract carrying the outcome for an instant boot session: the active session id, cluster
 * id and virtual machine system id, a success flag and an ErrorNotificationBrief.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class InstantBootCallbackBrief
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
        public ErrorNotificationBrief ErrorMessage { get; set; }
    }
}
