/*
 * Data contract keyed by an instant boot session id that reports the session's integer status code
 * together with an ErrorNotificationBrief.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class InstantBootStatusBrief
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public ErrorNotificationBrief ErrorMessage { get; set; }
    }
}
