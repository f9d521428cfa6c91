/*
 * Same one-member shape as JobErrorMessageBrief: a JobErrorNotificationBrief sent under the key
 * ErrorMessage.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class JobErrorMessageResponseBrief
    {
        [DataMember]
        public JobErrorNotificationBrief ErrorMessage { get; set; }
    }
}
