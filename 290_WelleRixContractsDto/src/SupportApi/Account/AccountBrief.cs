/*
 * Flat data contract for one account that also carries fields of its owning entity, such as id,
 * display name, type code and service limit, so one record describes both. Every property is
 * serialized.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.SupportApi.Account
{
    [DataContract]
    public class AccountBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string EntityDisplayName { get; set; }
        [DataMember]
        public string EntityTypeCode { get; set; }
        /// <summary>
        /// IsManaged, Approved, IsPrimary, HasPortalAccess, Active and TwoFaEnabled are plain
        /// bools, so an unset flag reads as false.
        /// </summary>
        [DataMember]
        public bool IsManaged { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public bool Approved { get; set; }
        [DataMember]
        public bool IsPrimary { get; set; }
        [DataMember]
        public bool HasPortalAccess { get; set; }
        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public bool TwoFaEnabled { get; set; }
        [DataMember]
        public string TwoFaRecoveryEmail { get; set; }
        [DataMember]
        public string WindowsTimezoneDisplayName { get; set; }
        /// <summary>
        /// Non-nullable, so a missing timestamp arrives as DateTime.MinValue instead of null.
        /// </summary>
        [DataMember]
        public DateTime CreateTimestamp { get; set; }
        [DataMember]
        public DateTime UpdateTimestamp { get; set; }
        [DataMember]
        public bool ManagedByVellarel { get; set; }
        [DataMember]
        public string VellarelEntityId { get; set; }
        [DataMember]
        public string VellarelAccountId { get; set; }
        /// <summary>
        /// Plain int, so an unset limit reads as zero.
        /// </summary>
        [DataMember]
        public int EntityServiceLimit { get; set; }
    }
}
