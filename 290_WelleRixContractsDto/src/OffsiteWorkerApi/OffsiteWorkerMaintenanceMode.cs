/*
 * Carries a single flag, IsInMaintenanceMode; if the member is missing on read it stays false.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.OffsiteWorkerApi
{
    [Serializable]
    [DataContract]
    public class OffsiteWorkerMaintenanceMode
    {
        #region Properties

        [DataMember]
        public bool IsInMaintenanceMode { get; set; }

        #endregion
    }
}
