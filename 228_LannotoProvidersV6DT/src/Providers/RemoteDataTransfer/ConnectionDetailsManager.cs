using System;

using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.RemoteDataTransfer;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer
{
    /// <summary>
    /// This object manages the settings of connections to a remote data transfer endpoint which is in use. 
    /// </summary>
    public static class ConnectionDetailsManager
    {
        /// <summary>
        /// Get pre-configured connection details.
        /// </summary>
        public static RemoteDataTransferConnectionDetails GetPreconfiguredConnectionDetails(ConnectionDetailsType connectionType)
        {
            // Start out with a default configuration.
            RemoteDataTransferConnectionDetails details = new RemoteDataTransferConnectionDetails();

            // An enum value outside the listed cases falls through with the default details
            // untouched, and the config file step below still runs.
            switch (connectionType)
            {
                // WAN connections.
                case ConnectionDetailsType.WAN:
                    details.ConnectionBufferSize = 256192;
                    details.MaxBufferSize = 4194304;
                    details.MaxOutputDelay = new TimeSpan(0, 0, 30);
                    details.MaxReceivedMessageSize = 10485760;
                    break;

                // Slow LAN connections.
                case ConnectionDetailsType.SlowLAN:
                    details.ConnectionBufferSize = 256192;
                    details.MaxBufferSize = 4194304;
                    details.MaxOutputDelay = new TimeSpan(0, 0, 30);
                    details.MaxReceivedMessageSize = 10485760;
                    // This preset and the two below carry the same buffer, delay and message
                    // limits as WAN; they differ from it only by turning on streamed transfer.
                    details.StreamedTransfer = true;
                    break;

                // Fast LAN connections and INTER-PROCESS connections.
                case ConnectionDetailsType.FastLAN:
                // InterProcess shares the FastLAN preset exactly, so changing one changes both.
                case ConnectionDetailsType.InterProcess:
                    details.ConnectionBufferSize = 256192;
                    details.MaxBufferSize = 4194304;
                    details.MaxOutputDelay = new TimeSpan(0, 0, 30);
                    details.MaxReceivedMessageSize = 10485760;
                    details.StreamedTransfer = true;
                    break;
            }

            // Apply any config file customisations.
            details.LoadFromConfigFile();

            // Values from the config file may override anything the switch set, so the result can
            // differ from the preset.
            return details;
        }

        /// <summary>
        /// A type of connection.
        /// </summary>
        public enum ConnectionDetailsType
        {
            WAN, SlowLAN, FastLAN, InterProcess
        }
    }
}
