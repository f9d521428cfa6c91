/*
 * Names four schedule kinds, numbered from zero in the order they are declared.
 */
namespace Lannoto.RestService.Library.Helpers {
    public enum RestScheduleType {
        Backup,
        BackupAndOffsiteCopy,
        Verification,
        SandboxRestore
    }
}
