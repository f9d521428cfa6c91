namespace Lannoto.Common.Core.OS.Linux
{
    public enum HResults
    {
        /// <summary>
        /// These two are raw small codes, while ERROR_FILE_NOT_FOUND is a full HRESULT. Compare
        /// each against the matching form.
        /// </summary>
        ERROR_SHARING_VIOLATION = 0xB, // The process cannot access the file because it is being used by another process.
        ERROR_FILE_EXISTS = 0x11, // The file exists.
        ERROR_FILE_NOT_FOUND = unchecked((int)0x80070002)
    }
}
