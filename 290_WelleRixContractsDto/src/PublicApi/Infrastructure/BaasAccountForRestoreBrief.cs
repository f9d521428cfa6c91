/*
 * Extends BaasAccountBrief with the AosDisplayName, the server address and the two ports needed to
 * reach the account for a restore.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class BaasAccountForRestoreBrief : BaasAccountBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string AosDisplayName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ServerAddress { get; set; }
        /// <summary>
        /// Both ports are strings, so this type checks no numeric range.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ControlPort { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DataPort { get; set; }
    }
}
