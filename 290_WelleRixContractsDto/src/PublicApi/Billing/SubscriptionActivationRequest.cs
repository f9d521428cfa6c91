/*
 * Requests a subscription activation by type, with an enabler string and a list of email requests
 * showing interest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class SubscriptionActivationRequest
    {       
        [DataMember]
        public SubscriptionActivationType SubscriptionActivationType { get; set; }
        [DataMember]
        public string SubscriptionActivationEnabler { get; set; }
        [DataMember]
        public List<EmailRequestShowInterest> ShowInterestEmailRequests { get; set; }
    }
}
