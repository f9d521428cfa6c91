/*
 * Summary of an endpoint whose backups can be restored, with connection state, version, location
 * and per-realm details.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class RestorableEndpointDetails
    {
        /// <summary>
        /// RealmDetailsList starts as an empty list, so entries can be added right away.
        /// </summary>
        public RestorableEndpointDetails()
        {
            RealmDetailsList = new List<RestorableRealmDetails>();
        }

        public bool IsConnected { get; set; }
        public bool IsDisabled { get; set; }
        public string Version { get; set; }
        public string EntityId { get; set; }
        public string EndpointId { get; set; }
        public string EndpointName { get; set; }
        public string GroupLabelName { get; set; }
        public string BackupLocationId { get; set; }
        public string BackupLocationName { get; set; }
        public DateTime? LatestVersion { get; set; }
        public List<RestorableRealmDetails> RealmDetailsList { get; set; }
    }
}
