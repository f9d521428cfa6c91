/*
 * Holds one id with a flag that turns data verification on or off for it.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class DataVerificationSettingBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "dataVerificationSettingEnabled")]
        public bool DataVerificationSettingEnabled { get; set; }
    }
}
