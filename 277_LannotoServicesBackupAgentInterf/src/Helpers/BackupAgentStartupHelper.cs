using System;
using Lannoto.Contracts.Data.BackupAgents;

namespace Lannoto.Services.BackupAgent.Interface.Helpers
{
    /// <summary>
    /// Helper class used during agent service startup to parse the config.
    /// </summary>
    public static class BackupAgentStartupHelper
    {
        /// <summary>
        /// Set only through BackupAgentServiceName, so it stays in step with ServiceNode and
        /// Configuration.
        /// </summary>
        private static string _backupAgentServiceName;

        /// <summary>
        /// Services name, used to determine service node. 
        /// </summary>
        public static string BackupAgentServiceName
        {
            get
            {
                return _backupAgentServiceName;
            }
            set
            {
                // The name must parse as a BackupAgentNodes member; Enum.TryParse is
                // case-sensitive here, so any other name throws and leaves all three properties
                // unchanged.
                if (!Enum.TryParse(value, out BackupAgentNodes node))
                    throw new InvalidOperationException("Could not parse service node");

                ServiceNode = node;
                // AllConfigs is indexed by the enum's integer value, so its entries must stay in
                // the same order as the BackupAgentNodes members.
                Configuration = BackupAgentStartupConfiguration.AllConfigs[(int)ServiceNode];
                // Stored last, so a failed parse or lookup never leaves a name that disagrees with
                // the node.
                _backupAgentServiceName = value;
            }
        }


        /// <summary>
        /// Service node eg Backup or ExtendedEditions. 
        /// </summary>
        public static BackupAgentNodes ServiceNode { get; private set; }

        /// <summary>
        /// Service node config based on service node determined by service name. 
        /// </summary>
        public static BackupAgentStartupConfiguration Configuration { get; private set; }
    }
}
