/*
 * Violation detail recording a property's current and previous values of type T.
 */
using WelleRix.Contracts.Dto.Enums;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class PropertyViolationDetail<T> : ViolationDetail
    {
        /// <summary>
        /// DataContractSerializer skips constructors when reading, so deserialized instances get
        /// their values through the private setters instead.
        /// </summary>
        public PropertyViolationDetail(T currentValue, T previousValue, PropertyViolationDetailType propertyViolationDetailType)
            : base(propertyViolationDetailType)
        {
            CurrentValue = currentValue;
            PreviousValue = previousValue;
        }
        [DataMember]
        public T CurrentValue { get; private set; }
        [DataMember]
        public T PreviousValue { get; private set; }
    }
}
