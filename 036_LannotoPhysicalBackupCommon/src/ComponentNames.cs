/*
 * Holds the fixed string names of the program's components as constants. Because they are const,
 * each value is compiled into the code that uses it, so changing one needs those callers rebuilt.
 */
namespace Lannoto.PhysicalBackup.Common
{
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
        public const string Service = "Service";
        public const string CmcClient = "CmcClient";
        public const string StorageHistory = "StorageHistory";
        /// <summary>
        /// Two constants differ from their member names: this one yields "Reporting" and the next
        /// yields "Subscription". Code that compares strings must use the value, not the name.
        /// </summary>
        public const string WeeklyReportJob = "Reporting";
        public const string SubscriptionJob = "Subscription";
    }
}
