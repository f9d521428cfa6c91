namespace Lannoto.Services.Agent.Worker
{
    using System;

    /// <summary>
    /// Intervals and timeouts of the engine's own timers and sockets (this build's working values;
    /// the first commit names them only).
    /// </summary>
    public static class AgentServiceConstants
    {
        /// <summary>
        /// How long a forwarded connection's target socket waits on a read or a write.
        /// </summary>
        public static readonly TimeSpan TcpPortForwarderReadWriteTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How often old backup history data is cleaned up (also the delay before the first run).
        /// </summary>
        public static readonly TimeSpan CleanupAgentBackupDataInterval = TimeSpan.FromHours(24);
    }
}
