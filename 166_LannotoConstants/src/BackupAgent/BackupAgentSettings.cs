/*
 * Holds shared string settings for the backup agent's configuration file name and default service
 * name.
 */
using System;

namespace Lannoto.Constants.BackupAgent
{
    public static class BackupAgentSettings
    {
        public static String ConfigurationFileName = "BackupAgentConfiguration.json";
        public static String DefaultServiceName = "1";
    }
}
