namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// This enum is based on MSDN documentation https://msdn.microsoft.com/en-us/library/windows/desktop/aa389393(v=vs.85).aspx
    /// All credit belongs to MSDN
    /// </summary>
    public enum SmbShareMethodStatus : uint
    {
        /// <summary>
        /// The explicit values are status codes returned by the Win32 share methods. The gaps are
        /// intentional, so do not renumber.
        /// </summary>
        Success = 0,
        AccessDenied = 2,
        UnknownFailure = 8,
        InvalidName = 9,
        InvalidLevel = 10,
        InvalidParameter = 21,
        DuplicateShare = 22,
        RedirectedPath = 23,
        UnknownDevice = 24,
        NetNameNotFound = 25,

    }
}
