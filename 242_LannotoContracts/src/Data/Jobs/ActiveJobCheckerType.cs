/*
 * Data-contract enum of active job checker kinds. The first five members run 0 to 4, and the
 * appended members pin 5 to 10 explicitly.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum ActiveJobCheckerType
    {
        [EnumMember]
        JobGroup,
        [EnumMember]
        Retention,
        [EnumMember]
        DataVerification,
        /// <summary>
        /// Obsolete makes any use of RdfOptimization (3) raise a compiler warning, while the member
        /// keeps its number.
        /// </summary>
        [EnumMember]
        [Obsolete]
        RdfOptimization,
        [EnumMember]
        OffsiteBackup,
        // Appended for the offsite server library (264), which names them.
        [EnumMember] Admin = 5,
        [EnumMember] Backup = 6,
        [EnumMember] DriveCryptoOperation = 7,
        [EnumMember] FileLevelRestore = 8,
        [EnumMember] Monthly = 9,
        [EnumMember] Restore = 10,
    }
}
