/*
 * Describes what a job does as an operation type, a sub operation type and a Remote flag, which
 * default to Unknown, None and false. Clone gives an independent copy of all three, and CompareTo
 * sorts by the two types only.
 */
namespace Lannoto.Contracts.Data.Jobs {
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class JobType : IComparable<JobType> {

        [DataMember]
        public JobOperationType OperationType { get; set; }
        [DataMember]
        public JobSubOperationType SubOperationType { get; set; }
        [DataMember]
        public bool Remote { get; set; }

        public JobType() {
            OperationType = JobOperationType.Unknown;
            SubOperationType = JobSubOperationType.None;
        }

        /// <summary>
        /// Remote = Remote reads this instance's own value, so all three members are copied.
        /// </summary>
        public JobType Clone() {
            return new JobType {
                OperationType = this.OperationType,
                SubOperationType = this.SubOperationType,
                Remote = Remote
            };
        }

        /// <summary>
        /// Orders by operation type, then sub operation type; Remote is ignored and a null other
        /// sorts first.
        /// </summary>
        public int CompareTo(JobType other) {
            if (other == null)
                return 1;

            // Enum CompareTo compares the underlying numeric values, so the order follows the
            // enum's assigned values rather than its names.
            int result = OperationType.CompareTo(other.OperationType);
            if (result != 0)
                return result;

            return SubOperationType.CompareTo(other.SubOperationType);
        }
    }

}
