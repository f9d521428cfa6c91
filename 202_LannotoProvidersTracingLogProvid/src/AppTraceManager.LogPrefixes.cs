/*
 * Maps each application trace variety to the relative path prefix under logs/ that its writer
 * uses.
 */
using Lannoto.Contracts;
using System;

namespace Lannoto.Providers.TracingLogProvider {
    public partial class AppTraceManager : VarietyTraceManager<AppTraceManager.Variety> {

        protected override string GetWriterPath(Variety variety) {
            switch (variety) {
                // Values without a case fall through to the throw after the switch.
                default: {

                }; break;
                case Variety.Executable:
                    return "logs/LannotoApplication.e.";
                case Variety.Operational:
                    return "logs/LannotoApplication.v.";
            }
            throw new ArgumentOutOfRangeException(nameof(variety));
        }
    }
}
