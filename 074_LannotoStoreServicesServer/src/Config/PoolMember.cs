/*
 * Holds a pool ID, a backup location ID and an integer priority.
 */
using System;

namespace Lannoto.Store.Services.Server.Config
{
    public class PoolMember
    {
        public Guid PoolId;
        public Guid BackupLocationId;
        public int Priority;
    }
}
