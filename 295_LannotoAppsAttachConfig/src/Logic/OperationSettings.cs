namespace Lannoto.Apps.AttachConfig.Logic
{
    using Lannoto.Apps.AttachConfig.Contracts;
    using Lannoto.Apps.AttachConfig.Properties;

    /// <summary>
    /// Class OperationSettings.
    /// </summary>
    /// <seealso cref="Lannoto.Apps.AttachConfig.Contracts.IOperationSettings" />
    public class OperationSettings : IOperationSettings
    {
        /// <summary>
        /// Gets the name of the user interface process.
        /// </summary>
        /// <value>The name of the user interface process.</value>
        public string UserInterfaceProcessName => Settings.Default.UserInterfaceProcessName;

        /// <summary>
        /// Gets the name of the user interface process.
        /// </summary>
        /// <value>The name of the user interface process.</value>
        public string OffsiteServerUserInterfaceProcessName => Settings.Default.OffsiteUserInterfaceProcessName;

        /// <summary>
        /// Gets a value indicating whether [suppress check user interface closed].
        /// </summary>
        /// <value><c>true</c> if [suppress check user interface closed]; otherwise, <c>false</c>.</value>
        public bool SuppressCheckUiClosed => Settings.Default.SuppressCheckUiClosed;

        /// <summary>
        /// Gets a value indicating whether [suppress check new configuration].
        /// </summary>
        /// <value><c>true</c> if [suppress check new configuration]; otherwise, <c>false</c>.</value>
        public bool SuppressCheckNewConfig => Settings.Default.SuppressCheckNewConfig;

        /// <summary>
        /// Gets a value indicating whether [suppress stop and start services].
        /// </summary>
        /// <value><c>true</c> if [suppress stop and start services]; otherwise, <c>false</c>.</value>
        public bool SuppressStopAndStartServices => Settings.Default.SuppressStopAndStartServices;
    }
}
