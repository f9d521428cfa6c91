/*
 * Violation detail naming a group, carried alongside its detail type.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class PublicGroupViolationDetail : ViolationDetail
    {
        /// <summary>
        /// Group is set only here or by the serializer, since its setter is private.
        /// </summary>
        public PublicGroupViolationDetail(UserOrGroupBrief group, PropertyViolationDetailType propertyViolationDetailType)
            :base(propertyViolationDetailType)
        {
            Group = group;
        }
        [DataMember]
        public UserOrGroupBrief Group { get; private set; }
    }
}
