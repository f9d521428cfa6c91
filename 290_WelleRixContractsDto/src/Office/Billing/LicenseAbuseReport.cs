using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Billing
{
    /// <summary>
    /// Users of an entity found using more licences than it holds.
    /// </summary>
    [DataContract]
    [Serializable]
    public class LicenseAbuseReport
    {
        [DataMember]
        public string EntityId { get; set; }
    }
}
