namespace WelleRix.Sdk.Contracts.Enums.Results
{
    /// <summary>
    /// Order matters: Info, then Warning, then Critical, with values 0, 1 and 2.
    /// </summary>
    public enum ErrorSeverity
    {
        Info,
        Warning,
        Critical,
        // The names the offsite server's console link (140) maps from: minor and major errors.
        Minor = Info,
        Major = Warning
    }
}
