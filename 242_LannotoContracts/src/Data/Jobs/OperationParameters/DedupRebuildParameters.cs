/*
 * Serializable contract adding a realm Guid set, a source backup location, a token and a root
 * folder name to the base operation parameters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class DedupRebuildParameters : BaseOperationParameters
    {
        /// <summary>
        /// A HashSet, so duplicate realm Guids collapse to one; null until assigned.
        /// </summary>
        [DataMember]
        public HashSet<Guid> Realms;

        [DataMember]
        public BackupLocation RebuildFromLocation { get; set; }

        [DataMember]
        public string DedupServiceAuthenticationToken { get; set; }

        [DataMember]
        public string RootFolderName { get; set; }
    }
}
