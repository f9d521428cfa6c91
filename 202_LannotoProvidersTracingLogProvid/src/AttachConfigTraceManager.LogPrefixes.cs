/*
 * Maps each attach-configuration trace variety to a path prefix under logs/, sharing one base name
 * and differing only in the letter before the final dot.
 */
using Lannoto.Contracts;
using System;

namespace Lannoto.Providers.TracingLogProvider {
    public partial class AttachConfigTraceManager : VarietyTraceManager<AttachConfigTraceManager.Variety> {
        protected override string GetWriterPath(Variety variety) {
            switch (variety) {
                // Values without a case break out and end in the throw.
                default: {

                }; break;
                case Variety.Executable:
                    return "logs/LannotoAttachConfiguration.e.";
                case Variety.Operational:
                    return "logs/LannotoAttachConfiguration.v.";
            }
            throw new ArgumentOutOfRangeException(nameof(variety));
        }
    }
}
