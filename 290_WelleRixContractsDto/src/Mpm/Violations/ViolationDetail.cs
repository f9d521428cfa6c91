/*
 * Base for the extra detail attached to a violation; a subtype, or a T for
 * PropertyViolationDetail, that is neither listed as known here nor supplied to the serializer
 * another way fails in a ViolationDetail-typed member.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(PropertyViolationDetail<ExternalSharingState>))]
    [KnownType(typeof(PropertyViolationDetail<SharingLinkScope>))]
    [KnownType(typeof(PropertyViolationDetail<SharingLinkType>))]
    [KnownType(typeof(PropertyViolationDetail<TimeSpan>))]
    [KnownType(typeof(PublicGroupViolationDetail))]
    public class ViolationDetail
    {
        /// <summary>
        /// Leaves PropertyViolationDetailType null.
        /// </summary>
        public ViolationDetail()
        {

        }
        public ViolationDetail(PropertyViolationDetailType? propertyViolationDetailType)
        {
            PropertyViolationDetailType = propertyViolationDetailType;
        }
        [DataMember]
        public PropertyViolationDetailType? PropertyViolationDetailType { get; private set; }
    }
}
