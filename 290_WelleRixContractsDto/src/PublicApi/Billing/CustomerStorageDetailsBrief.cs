/*
 * Reports storage for one customer, named by Id and Name, over a fixed window of six months. It
 * does this as two parallel series of longs, the Actual members and the Source members. Each
 * series runs from Latest back to Sixth, so a seventh month cannot be carried without new members.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    [Serializable]
    public class CustomerStorageDetailsBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// First of the Actual series; each of the next five members steps one month further back.
        /// </summary>
        [DataMember]
        public long LatestMonthActual { get; set; }

        [DataMember]
        public long SecondLatestMonthActual { get; set; }

        [DataMember]
        public long ThirdLatestMonthActual { get; set; }

        [DataMember]
        public long FourthLatestMonthActual { get; set; }

        [DataMember]
        public long FifthLatestMonthActual { get; set; }

        [DataMember]
        public long SixthLatestMonthActual { get; set; }


        /// <summary>
        /// First of the Source series, laid out in the same Latest-to-Sixth order as the Actual
        /// members above.
        /// </summary>
        [DataMember]
        public long LatestMonthSource { get; set; }

        [DataMember]
        public long SecondLatestMonthSource { get; set; }

        [DataMember]
        public long ThirdLatestMonthSource { get; set; }

        [DataMember]
        public long FourthLatestMonthSource { get; set; }

        [DataMember]
        public long FifthLatestMonthSource { get; set; }

        [DataMember]
        public long SixthLatestMonthSource { get; set; }
    }
}
