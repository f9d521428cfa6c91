/*
 * Lists the names assigned to one license, identified by its id and an integer type; a null list
 * and an empty list serialize differently.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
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
