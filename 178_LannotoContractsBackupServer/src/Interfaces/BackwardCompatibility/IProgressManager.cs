/*
 * Tracks progress at session, VM and file level, all keyed by session ID. Because the End calls
 * take only that ID, the current VM or file has to be kept per session.
 */
using Lannoto.Contracts.BackupServer.Data.Progress;

namespace Lannoto.Contracts.BackupServer.Interfaces.BackwardCompatibility
{
    public interface IProgressManager
    {
        bool StartProgressSession(string sessionId, string userId, string hostId, int vmCount, ProgressSessionType progressSessionType);

        void EndProgressSession(string sessionId);

        bool StartVmOperation(string sessionId, string vmId, string vmName, int vmIndex, int fileCount);

        bool EndVmOperation(string sessionId);

        bool StartFileOperation(string sessionId, string fileId, string fileName, int fileIndex);

        bool EndFileOperation(string sessionId);
    }
}
