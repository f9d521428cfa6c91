/*
 * Data contract naming one endpoint by id and name for a given month and year of subscription
 * usage; neither the month nor the year is range-checked.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointManagerSubscriptionUsageStatistic
    {
        [DataMember]
        public string EndpointId { get; set; }
        
        [DataMember]
        public string EndpointName { get; set; }
        
        [DataMember]
        public int Month { get; set; }
        
        [DataMember]
        public int Year { get; set; }
    }
}
