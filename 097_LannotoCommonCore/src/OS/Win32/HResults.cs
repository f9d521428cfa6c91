namespace Lannoto.Common.Core.OS.Win32
{
    // Subset of error codes in: http://msdn.microsoft.com/en-us/library/ms681385(VS.85).aspx
    public enum HResults
    {
        /// <summary>
        /// Each value is a Win32 error code wrapped as an HRESULT: 0x8007 in the high word and the
        /// Win32 code in the low word, for example 0x80070020 for code 0x20. The unchecked cast
        /// keeps the negative int that an exception's HResult reports.
        /// </summary>
        ERROR_ACCESS_DENIED = unchecked((int)0x80070005),
        ERROR_SHARING_VIOLATION = unchecked((int)0x80070020),// - The process cannot access the file because it is being used by another process.
        ERROR_FILE_EXISTS= unchecked((int)0x80070050), //0x50,   The file exists.
        ERROR_FILE_NOT_FOUND = unchecked((int)0x80070002),
        ERROR_NOT_READY = unchecked((int)0x80070015), // : The device is not ready.
        ERROR_BAD_NETPATH = unchecked((int)0x80070035), //: The network path was not found.
        ERROR_UNEXP_NET_ERR = unchecked((int)0x8007003B), //: An unexpected network error occurred.
        ERROR_NETNAME_DELETED = unchecked((int)0x80070040), // : The specified network name is no longer available.
        ERROR_NETWORK_UNREACHABLE = unchecked((int)0x800704CF) // : The network location cannot be reached.
    }
}
