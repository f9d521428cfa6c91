/*
 * Data contract reporting the result of an installer run for one host address: a success flag,
 * detail and solution text, and an ErrorNotificationBrief from the jobs contracts namespace.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class InstallerOutcomeBrief
    {
        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public string Solution { get; set; }

        [DataMember]
        public ErrorNotificationBrief Error { get; set; }
    }
}
