/*
 * Outcome values; Success aliases Successful, and Failure and Error both equal Failed.
 */
namespace WelleRix.Sdk.Contracts.Enums.Results
{
    public enum Outcome
    {
        Successful,

        Warning,

        Failed,
        ConfigBackupNeeded,
        Success = Successful,
        Failure = Failed,
        Error = Failed
    }
}
