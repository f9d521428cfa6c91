/*
 * Wraps the list of restorable servers with a job-in-progress flag; the list starts null.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class RestorableServers
    {
        public List<RestorableServerDetails> RestorableServerDetails { get; set; }
        public bool JobAlreadyInProgress { get; set; }
    }

}
