/*
 * List of restorable servers, plus a flag saying a job is already in progress.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestorableServers
    {
        public List<RestorableServerDetailsBrief> RestorableServerDetails { get; set; }

        public bool JobAlreadyInProgress { get; set; }
    }
}
