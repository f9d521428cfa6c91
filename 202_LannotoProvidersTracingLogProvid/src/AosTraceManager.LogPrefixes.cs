/*
 * Maps each offsite-server trace variety to its own log path prefix under logs/, so message,
 * service and manager traces go to separate files.
 */
using System;
using Lannoto.Contracts;
using Lannoto.Contracts.OffsiteServer;

namespace Lannoto.Providers.TracingLogProvider
{
    public class AosTraceManager : VarietyTraceManager<AosTraceVariety>
    {

        protected override string GetWriterPath(AosTraceVariety variety)
        {
            switch (variety)
            {
                // The default case sits first, but C# matches by value, so the named cases still
                // take effect; any other value breaks out.
                default:
                {

                }
                    ;
                    break;
                case AosTraceVariety.Message:
                    return "logs/LannotoServiceMessages.v.";
                case AosTraceVariety.Service:
                    return "logs/LannotoService.v.";
                case AosTraceVariety.Manager:
                    return "logs/LannotoServiceManager.v.";
            }
            // Reached only from the default case, because every named case returns.
            throw new ArgumentOutOfRangeException(nameof(variety));
        }        
    }
}
