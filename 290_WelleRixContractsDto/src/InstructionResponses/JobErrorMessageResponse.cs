/*
 * Data contract reply wrapping one job error notification brief as its error message.
 */
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class JobErrorMessageResponse
    {
        [DataMember]
        public JobErrorNotificationBrief ErrorMessage { get; set; }
    }
}
