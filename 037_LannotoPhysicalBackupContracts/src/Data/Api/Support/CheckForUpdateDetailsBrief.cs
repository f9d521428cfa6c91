namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Support
{
    /// <remarks>
    ///     This class has data inside a cookie which is stuffed into local browser storage. In this case size is really
    ///     important.
    /// </remarks>
    public class CheckForUpdateDetailsBrief
    {
        /// <summary>
        /// Update details sent to the browser; long HTML or URLs grow the stored cookie.
        /// </summary>
        public string LatestVersion { get; set; }

        public string DownloadURL { get; set; }

        public string ChangeLogURL { get; set; }

        public string ModalHTML { get; set; }

        public bool NotifyUpdate { get; set; }

        public bool UpdateAvailable { get; set; }
    }
}
