/*
 * Carries storage totals, optionally tagged with a customer and a month, and drops unset
 * identifying members from the serialized output.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    [Serializable]
    public class CustomerStorageStatistics
    {
        /// <summary>
        /// EmitDefaultValue = false leaves Id out when it is null, so a missing Id arrives as an
        /// absent element rather than a null one.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember]
        public long TotalActual { get; set; }

        [DataMember]
        public long TotalSource { get; set; }

        /// <summary>
        /// Month and Year are left out when 0, so an object with only the totals set serializes as
        /// just TotalActual and TotalSource.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Month { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int Year { get; set; }
    }
}
