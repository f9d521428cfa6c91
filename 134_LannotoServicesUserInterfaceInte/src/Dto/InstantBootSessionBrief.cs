/*
 * Data contract pairing an instant boot session id with its status, carried as a plain integer
 * code.
 */
using System.Runtime.Serialization;

#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class InstantBootSessionBrief
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public int InstantBootStatus { get; set; }
    }
}
