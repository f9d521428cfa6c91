/*
 * Operation results; Successful is zero and so the default.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Results
{
    public enum Outcome
    {
        Successful = 0,
        Warning,
        Failed,
        TargetNotFound
    }
}
