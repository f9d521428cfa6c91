/*
 * Pairs a location string with a pool's base fields, reusing BackupLocationPoolBaseBrief rather
 * than the full pool contract.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.BackupLocation
{
    [DataContract]
    public class BackupLocationSetDefaultBrief
    {
        [DataMember]
        public string Location { get; set; }
        [DataMember]
        public BackupLocationPoolBaseBrief PoolBaseBrief { get; set; }
    }
}
