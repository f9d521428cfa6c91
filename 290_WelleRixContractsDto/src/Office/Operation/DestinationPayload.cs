/*
 * Carries two restore destination slots, one of type ToZipRestoreDestination and one of type
 * ToRestoreDestination. Nothing here fills either one or requires one to be set, so both can
 * arrive null.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    [DataContract]
    [System.Serializable]
    public class DestinationPayload
    {
        #region Properties

        [DataMember]
        public ToZipRestoreDestination ToZipRestoreDestination { get; set; }

        [DataMember]
        public ToRestoreDestination ToRestoreDestination { get; set; }

        #endregion
    }
}
