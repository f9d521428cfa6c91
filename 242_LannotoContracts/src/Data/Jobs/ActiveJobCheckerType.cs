using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// RdfOptimization stays, despite Obsolete, so later members keep their implicit numbers and
    /// names.
    /// </summary>
    [DataContract]
    public enum ActiveJobCheckerType
    {
        [EnumMember]
        JobGroup,
        [EnumMember]
        Retention,
        [EnumMember]
        DataVerification,
        [EnumMember]
        [Obsolete]
        RdfOptimization,
        [EnumMember]
        OffsiteBackup
    }
}
