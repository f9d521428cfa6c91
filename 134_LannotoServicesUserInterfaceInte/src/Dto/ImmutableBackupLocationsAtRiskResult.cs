/*
 * Serializable reply listing immutable backup locations at risk, with a SimpleResponse. The list
 * has no initializer and stays null until set.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ImmutableBackupLocationsAtRiskResult
    {
        [DataMember] public List<ImmutableBackupLocationAtRisk> BackupLocationsAtRisk { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
