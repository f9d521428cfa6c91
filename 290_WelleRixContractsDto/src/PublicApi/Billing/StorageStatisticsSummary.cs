/*
 * Summarises storage as pairs of Actual and Source totals for this month, last month and the last
 * twelve months.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class StorageStatisticsSummary
    {
        /// <summary>
        /// Long rather than int, so large storage totals do not overflow; each Actual value has a
        /// matching Source value.
        /// </summary>
        [DataMember]
        public long ThisMonthTotalActual { get; set; }
        [DataMember]
        public long ThisMonthTotalSource { get; set; }
        [DataMember]
        public long LastMonthTotalActual { get; set; }
        [DataMember]
        public long LastMonthTotalSource { get; set; }
        [DataMember]
        public long LastTwelveMonthsTotalActual { get; set; }
        [DataMember]
        public long LastTwelveMonthsTotalSource { get; set; }
    }
}
