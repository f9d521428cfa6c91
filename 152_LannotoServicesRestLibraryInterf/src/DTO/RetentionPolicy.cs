/*
 * Holds a retention policy as a plain data contract whose marked members the serializer reads and
 * writes; it has no logic, defaults or checks.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
namespace Lannoto.Services.Rest.Library.Interface.DTO
{
    [DataContract]
    public class RetentionPolicy
    {
        [DataMember]
        public string Id { set; get; }
        /// <summary>
        /// A field, not a property, yet it is serialized all the same because of its attribute, and
        /// it stays null until assigned.
        /// </summary>
        [DataMember]
        public List<string> LannotoVirtualMachineRefs;
        [DataMember]
        public int RetentionDays { set; get; }
        [DataMember]
        public bool IsPrimary { set; get; }
        [DataMember]
        public int GfsArchivalPolicy { set; get; }
        [DataMember]
        public int GfsArchiveWeekly { set; get; }
        [DataMember]
        public int GfsArchiveMonthly { set; get; }
        [DataMember]
        public int GfsArchiveYearly { set; get; }
        [DataMember]
        public bool CanDelete { set; get; }
        [DataMember]
        public bool IsDefault { set; get; }
        [DataMember]
        public bool IsImmutable { get; set; }
    }
}
