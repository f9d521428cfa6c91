/*
 * Adds a location label and a reset reason string to VirtualMachineBrief. Under
 * DataContractSerializer the base members come before these.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ResetFlagBrief : VirtualMachineBrief
    {
        [DataMember]
        public string LocationLabel { get; set; }

        [DataMember]
        public string ResetReason { get; set; }
    }
}
