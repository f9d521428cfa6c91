/*
 * Enum of remote secondary initialisation state, marked both Serializable and DataContract;
 * NotInitialised is 0, the default.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [Serializable]
    [DataContract]
    public enum RemoteSecondaryBackupState
    {
        [EnumMember]
        NotInitialised,
        [EnumMember]
        InitialiseSuccess,
        [EnumMember]
        InitialiseError
    }
}
