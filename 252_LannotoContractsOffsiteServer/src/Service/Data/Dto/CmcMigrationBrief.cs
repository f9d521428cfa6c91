/*
 * Bundles an MspDetailsBrief with a list of AccountBrief entries, so one message carries the
 * accounts together with those details.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class CmcMigrationBrief
    {
        [DataMember(Name = "mspDetails")]
        public MspDetailsBrief MspDetails { get; set; }

        [DataMember(Name = "accounts")]
        public List<AccountBrief> Accounts { get; set; }
    }
}
