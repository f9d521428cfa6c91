/*
 * Links one license, by type code and id, to the names it is assigned to; the name list is not
 * initialized here, so it may be null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class LicenseAssignmentsBrief
    {
        [DataMember]
        public int LicenseType { get; set; }

        [DataMember]
        public string LicenseId { get; set; }

        [DataMember]
        public List<string> LicenseAssigneeNames { get; set; }
    }
}
