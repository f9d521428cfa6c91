/*
 * Wraps a single JobErrorNotificationBrief; with no Name on its DataMember, the wire key is
 * ErrorMessage.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class JobErrorMessageBrief
    {
        [DataMember]
        public JobErrorNotificationBrief ErrorMessage { get; set; }
    }
}
