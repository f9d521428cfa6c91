/*
 * Serializable job classification of operation type, sub-operation type and a Remote flag,
 * defaulting to Unknown and None.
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
        /// Returns a new instance with all three values copied.
        /// </summary>
        public JobType Clone() {
            return new JobType {
                OperationType = this.OperationType,
                SubOperationType = this.SubOperationType,
                Remote = Remote
            };
        }

        /// <summary>
        /// Gives 1 when operation and sub-operation both match and -1 otherwise; Remote is ignored,
        /// and a null other throws.
        /// </summary>
        public int CompareTo(JobType other) {
            if (OperationType == other.OperationType && SubOperationType == other.SubOperationType)
                return 1;

            return -1;
        }
    }

}
