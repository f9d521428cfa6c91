/*
 * Holds one URL string for changing payment details, marked for both data-contract and binary
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    [Serializable]
    public class CbChangePaymentBrief
    {
        [DataMember]
        public string CbChangePaymentDetailsUrl { get; set; }
    }
}
