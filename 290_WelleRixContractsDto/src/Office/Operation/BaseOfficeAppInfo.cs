/*
 * Identifies an Office app by tenant id, id, display name and service principal type. All four are
 * DataMember properties, so DataContractSerializer carries each of them, and a member missing on
 * read keeps its default value.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    [DataContract]
    [System.Serializable]
    public class BaseOfficeAppInfo 
    {
        #region Properties

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }

        #endregion
    }
}
