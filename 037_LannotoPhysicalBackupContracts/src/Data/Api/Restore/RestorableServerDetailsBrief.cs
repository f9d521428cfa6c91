/*
 * A server that has restorable data, with its list of realms and an optional latest version time.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestorableServerDetailsBrief
    {
        public string ServerName { get; set; }

        public List<RestorableRealmsBrief> Realms { get; set; }

        public DateTime? LatestVersion { get; set; }
    }
}
