/*
 * Maps each agent trace variety to the relative path prefix under logs/ that its writer uses.
 */
using Lannoto.Contracts;
using System;

namespace Lannoto.Providers.TracingLogProvider {
    public partial class AgentTraceManager : VarietyTraceManager<AgentTraceManager.Variety> {
        protected override string GetWriterPath(Variety variety) {
            switch (variety) {
                // Unlisted values, such as an integer cast to Variety, break out of the switch and
                // reach the throw.
                default: {

                }; break;
                case Variety.Executable:
                    return "logs/LannotoAgent.e.";
                case Variety.Operational:
                    return "logs/LannotoAgent.v.";
            }
            throw new ArgumentOutOfRangeException(nameof(variety));
        }
    }
}
