/*
 * Maps each REST service trace variety to the relative path prefix under logs/ that its writer
 * uses.
 */
using Lannoto.Contracts;
using System;

namespace Lannoto.Providers.TracingLogProvider {
    public partial class RestServiceTraceManager : VarietyTraceManager<RestServiceTraceManager.Variety> {
        protected override string GetWriterPath(Variety variety) {
            switch (variety) {
                // Values without a case break out of the switch and reach the throw.
                default: {

                }; break;
                case Variety.Executable:
                    return "logs/LannotoRestService.e.";
                case Variety.Operational:
                    return "logs/LannotoRestService.v.";
            }
            throw new ArgumentOutOfRangeException(nameof(variety));
        }
    }
}
