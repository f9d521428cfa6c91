using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// A tenant and its console entity to be moved to another region.
    /// </summary>
    [DataContract]
    [Serializable]
    public class TenantMigrationDetails
    {
    }
}
