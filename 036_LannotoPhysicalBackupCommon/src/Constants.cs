using System;

namespace Lannoto.PhysicalBackup.Common
{
    public static class Constants
    {
        /// <summary>
        /// A running job reports its progress again when it has reported nothing for this long.
        /// </summary>
        public static readonly TimeSpan ProgressHeartbeatTimeout = TimeSpan.FromMinutes(1);
    }
}
