/*
 * Identifies a kind of job by its operation and sub-operation type plus a remote flag, and
 * compares two such values.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.History
{
    public class JobType : System.IComparable<JobType>
    {
        /// <summary>
        /// Defaults to the Unknown operation and the None sub-operation, while Remote stays false.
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
        /// Returns 1 when both the operation and sub-operation types match and -1 otherwise, and
        /// Remote is not compared.
        /// </summary>
        public int CompareTo(JobType other)
        {
            if (OperationType == other.OperationType && SubOperationType == other.SubOperationType)
                return 1;
            return -1;
        }
    }
}
