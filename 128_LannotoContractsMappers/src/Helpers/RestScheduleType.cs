/*
 * Lists four schedule kinds with explicit numeric values from zero to three.
 */
namespace Lannoto.Contracts.Mappers.Helpers
{
    public enum RestScheduleType
    {
        Backup = 0,
        BackupAndOffsiteCopy = 1,
        Verification = 2,
        SandboxRestore = 3
    }
}
