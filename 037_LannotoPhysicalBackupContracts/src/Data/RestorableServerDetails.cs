/*
 * Lists the restorable realms for one machine along with a nullable latest version; the realm list
 * starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data
{

    public class RestorableServerDetails
    {
        public RestorableServerDetails()
        {
            RealmDetailsList = new List<RestorableRealmDetails>();
        }
        public string MachineName { get; set; }
        public DateTime? LatestVersion { get; set; }
        public List<RestorableRealmDetails> RealmDetailsList { get; set; }
    }
}
