/*
 * Exposes the application's stored user settings through IOperationSettings, reading
 * Settings.Default on every access so current values are always returned.
 */
namespace Lannoto.Apps.AttachConfig.Logic
{
    using Lannoto.Apps.AttachConfig.Contracts;
    using Lannoto.Apps.AttachConfig.Properties;

    public class OperationSettings : IOperationSettings
    {
        public string UserInterfaceProcessName =>
             Settings.Default.UserInterfaceProcessName;

        /// <summary>
        /// Backed by a differently named setting, OffsiteUserInterfaceProcessName.
        /// </summary>
        public string OffsiteServerUserInterfaceProcessName =>
             Settings.Default.OffsiteUserInterfaceProcessName;

        public bool SuppressCheckUiClosed =>
             Settings.Default.SuppressCheckUiClosed;

        public bool SuppressCheckNewConfig =>
             Settings.Default.SuppressCheckNewConfig;

        public bool SuppressStopAndStartServices =>
            Settings.Default.SuppressStopAndStartServices;
    }
}
