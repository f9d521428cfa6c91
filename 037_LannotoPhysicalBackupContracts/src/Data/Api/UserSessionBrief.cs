namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    /// <summary>
    ///     Bear in mind that this class has data inside a cookie which is stuffed into local browser storage. In this
    ///     case size is really important.
    /// </summary>
    public class UserSessionBrief
    {
        /// <summary>
        /// Session data sent to the browser; adding members grows the stored cookie.
        /// </summary>
        public string Username { get; set; }

        public string DisplayName { get; set; }

        public string ProductVersion { get; set; }

        public bool IsConfigured { get; set; }

        /// <summary>
        /// Licence summary carried with the session.
        /// </summary>
        public LicenseDetailsBrief LicenseInfo { get; set; }

        public bool FirstBackupDone { get; set; }

        public bool HasRestore { get; set; }
    }
}
