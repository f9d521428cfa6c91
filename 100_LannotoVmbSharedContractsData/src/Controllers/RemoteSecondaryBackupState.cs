/*
 * Initialisation state of a remote secondary backup, with explicit values 0 to 2; NotSet, Ready
 * and ErrorEncountered share those same three values.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    [DataContract]
    [Serializable]
    public enum RemoteSecondaryBackupState
    {
        [EnumMember]
        NotInitialised = 0,
        [EnumMember]
        InitialiseSuccess = 1,
        [EnumMember]
        InitialiseError = 2,
        // The offsite server library's (264) names.
        NotSet = NotInitialised,
        Ready = InitialiseSuccess,
        ErrorEncountered = InitialiseError,
    }
}
