/*
 * Request holding the tenant ids to purge; a null or empty list names no tenants.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.General
{
    [Serializable]
    [DataContract]
    public class PurgeTenantsMpmRequest
    {
        [DataMember]
        public List<string> TenantIds { get; set; }
    }
}
