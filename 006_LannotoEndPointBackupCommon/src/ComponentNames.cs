/*
 * Holds the fixed string names of the program's components as constants. When one of these names
 * is passed to LannotoLogger, it becomes the log4net logger name, the appender name and the log
 * file name; for example, Backup produces Backup.log.
 */
namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// Members are const, so the compiler copies each value into the assemblies that use it.
    /// Changing a value means recompiling every assembly that reads it.
    /// </summary>
    public static class ComponentNames
    {
        public const string Authentication = "Authentication";
        public const string Licensing = "Licensing";
        public const string ErrorReporter = "ErrorReporter";
        public const string Support = "Support";
        public const string Backup = "Backup";
        public const string OffsiteCopy = "OffsiteCopy";
        public const string Retention = "Retention";
        public const string Config = "Config";
        public const string Core = "Core";
        public const string Restore = "Restore";
        public const string OffsiteRestore = "OffsiteRestore";
        public const string Scheduler = "Scheduler";
        public const string MainPlugin = "MainPlugin";
        public const string ResultStore = "ResultStore";
        public const string WebServerPlugin = "WebServerPlugin";
        public const string Notifications = "Notifications";
        public const string ApplicationEventLog = "ApplicationEventLog";
        public const string UIFunctions = "UIFunctions";
        public const string ManagerService = "ManagerService";
        public const string AgentService = "AgentService";
        public const string CmcClient = "CmcClient";
        public const string StorageHistory = "StorageHistory";
        /// <summary>
        /// The value differs from the member name, so any code that uses this string sees
        /// Reporting, not WeeklyReportJob.
        /// </summary>
        public const string WeeklyReportJob = "Reporting";
        /// <summary>
        /// The value is Subscription, without the Job suffix that the member name has.
        /// </summary>
        public const string SubscriptionJob = "Subscription";
        public const string EndpointManagerService = "EndpointManagerService";
        public const string EndpointManagerEngine = "EndpointManagerEngine";
        public const string SettingsChangeProvider = "SettingsChangeProvider";
        public const string KeyVault = "KeyVault";
    }
}
