/*
 * Names one month of subscription usage by its Month and Year ints, which are not checked for
 * range.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerSubscriptionUsageStatistic
    {
        [DataMember]
        public int Month { get; set; }

        [DataMember]
        public int Year { get; set; }
    }
}
