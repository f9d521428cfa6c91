/*
 * Pairs a license-assignment brief with the license key to apply, for sending as one data-contract
 * message.
 */
using Lannoto.Contracts.Data.Licensing;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class AssignLicenseKeyToVirtualMachines
    {
        [DataMember]
        public AssignLicenseKeyToVirtualMachinesBrief AssignLicenseKeyToVirtualMachinesBrief { get; set; }
        [DataMember]
        public string LicenseKey { get; set; }
    }
}
