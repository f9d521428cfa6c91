/*
 * Carries a configuration sync issue flag and a SimpleResponse as a serializable data contract.
 */
using Lannoto.Contracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ConfigurationSyncIssueResult
    {
        [DataMember] public bool ConfigurationSyncIssue { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
