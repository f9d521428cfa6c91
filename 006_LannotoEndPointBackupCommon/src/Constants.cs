using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Common
{
    public static class Constants
    {
        /// <summary>
        /// Files an error report copies from the product's folders. Settings (.altj) and databases
        /// are left out: the report adds sanitised copies of its own.
        /// </summary>
        public static readonly List<string> ErrorReportIncludedFileExtensions = new List<string> { ".log", ".txt", ".xml", ".json", ".config", ".zip" };

        /// <summary>
        /// A running job reports its progress again when it has reported nothing for this long.
        /// </summary>
        public static readonly TimeSpan ProgressHeartbeatTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The protocol version an agent announces to its manager; the manager's override file
        /// "agent_protocol_version.txt" can change it.
        /// </summary>
        public static int AgentProtocolVersion = 1;

        /// <summary>
        /// How long the manager waits before it counts a silent agent as inactive; the override
        /// file "agent_max_inactive_time.txt" can change it.
        /// </summary>
        public static TimeSpan MaxAgentInactivityTime = TimeSpan.FromDays(30);

        /// <summary>
        /// How long an agent that has lost its manager goes on with running restores.
        /// </summary>
        public static readonly TimeSpan StopAgentRestoresTime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The core service address of an agent started in concurrent agent mode.
        /// </summary>
        public static string GetAgentWcfServiceAddressFromPid(int pid) => $"net.pipe://localhost/LannotoEndPointBackupAgent{pid}/CoreService";
    }
}
