/*
 * Describes a job by its operation type, sub-operation type and a remote flag, each marked for
 * data-contract serialization, and orders jobs by their two type values.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.History
{
    public class JobType : System.IComparable<JobType>
    {
        /// <summary>
        /// A new instance is an Unknown operation with sub-operation None until the setters change
        /// it.
        /// </summary>
        public JobType()
        {
            OperationType = JobOperationType.Unknown;
            SubOperationType = JobSubOperationType.None;
        }

        [DataMember]
        public JobOperationType OperationType { get; set; }

        [DataMember]
        public JobSubOperationType SubOperationType { get; set; }

        [DataMember]
        public bool Remote { get; set; }

        /// <summary>
        /// Orders by operation type, then sub operation type; a null argument sorts first.
        /// </summary>
        public int CompareTo(JobType other)
        {
            if (other == null)
                return 1;
            // Remote takes no part in ordering, so two jobs that differ only in Remote compare as
            // 0.
            int result = OperationType.CompareTo(other.OperationType);
            if (result != 0)
                return result;
            // Reached only when the operation types tie, so the sub-operation type breaks the tie.
            return SubOperationType.CompareTo(other.SubOperationType);
        }
    }
}
