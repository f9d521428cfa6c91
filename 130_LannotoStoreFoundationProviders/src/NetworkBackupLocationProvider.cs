/*
 * Answers free space queries for a network backup location with Int64.MaxValue, the largest long
 * value.
 */
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using System;

namespace Lannoto.Store.Foundation.Providers
{
    internal class NetworkBackupLocationProvider : IBackupLocationProvider
    {
        readonly NetworkBackupLocation backupLocation;

        public NetworkBackupLocationProvider(NetworkBackupLocation backupLocation)
        {
            this.backupLocation = backupLocation;
        }

        /// <summary>
        /// Both the returned free space and totalSpace are fixed at 9,223,372,036,854,775,807,
        /// whatever the share holds.
        /// </summary>
        public long GetFreeSpace(out long totalSpace)
        {
            totalSpace = Int64.MaxValue;
            return Int64.MaxValue;
        }
    }
}
