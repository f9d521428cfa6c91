/*
 * Maps each backup agent trace variety to a log path prefix under logs/, for writers of that
 * variety.
 */
using Lannoto.Contracts;
using System;

namespace Lannoto.Providers.TracingLogProvider {
    public partial class BackupAgentTraceManager : VarietyTraceManager<BackupAgentTraceManager.Variety> {
        protected override string GetWriterPath(Variety variety) {
            switch (variety) {
                default: {

                }; break;
                case Variety.Executable:
                    return "logs/LannotoBackupAgent.e.";
                case Variety.Operational:
                    return "logs/LannotoBackupAgent.v.";
                // Raw I/O traces use a separate base name and the letter t rather than the agent
                // name, so they are kept apart from the agent's own logs.
                case Variety.RawIo:
                    return "logs/LannotoRawIoOperations.t.";
            }
            throw new ArgumentOutOfRangeException(nameof(variety));
        }
    }
}
