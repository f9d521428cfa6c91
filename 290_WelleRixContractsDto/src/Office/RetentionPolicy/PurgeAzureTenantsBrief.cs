using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.RetentionPolicy
{
    /// <summary>
    /// Request to purge tenants from Azure under the retention policy.
    /// </summary>
    [DataContract]
    [Serializable]
    public class PurgeAzureTenantsBrief
    {
    }
}
