using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// Tenants whose data is to be purged.
    /// </summary>
    [DataContract]
    [Serializable]
    public class PurgeTenantsRequest
    {
    }
}
