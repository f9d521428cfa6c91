/*
 * A named unit of configuration backup work. Its parameter object is passed by ref, so a task can
 * replace the caller's instance.
 */
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigBackupTask
    {
        void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log);

        string Name { get; set; }
    }
}
