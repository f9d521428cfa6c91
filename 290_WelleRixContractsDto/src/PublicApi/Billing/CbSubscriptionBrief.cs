/*
 * Holds one subscription URL string, marked [Serializable] as well as [DataContract].
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    [Serializable]
    public class CbSubscriptionBrief
    {
        [DataMember]
        public string CbSubscriptionUrl { get; set; }
    }
}
