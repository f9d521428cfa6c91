/*
 * Serializable data-contract enum of a remote secondary rebuild's progress, from NotAvailable (0)
 * through check, wait and error states to Completed (6).
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [Serializable]
    [DataContract]
    public enum RemoteSecondaryRebuildState
    {
        [EnumMember]
        NotAvailable,
        [EnumMember]
        RebuildCheck,
        [EnumMember]
        NotRequired,
        [EnumMember]
        Rebuild,
        [EnumMember]
        RebuildWait,
        [EnumMember]
        RebuildError,
        [EnumMember]
        Completed
    }
}
