/*
 * Socket tuning values with defaults of a 300000 connection timeout, a newline splitter, a
 * 4096-byte buffer and a one-minute heartbeat.
 */
using System;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Contracts.Data.Socket
{
    public class SocketSettings
    {
        public SocketSettings()
        {
            SocketConnectionTimeout = 300000;
            SocketTransmissionSplitter = "\n";
            SocketTransferBufferSizeBytes = 4096;
            SocketHeartbeat = TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Repeats the parameterless defaults, so change them in both; the parameterless form
        /// leaves ConsumerType at its zero value and ProtocolVersion null.
        /// </summary>
        public SocketSettings(ConsumerType consumerType, string protocolVersion)
        {
            ConsumerType = consumerType;
            ProtocolVersion = protocolVersion;
            SocketConnectionTimeout = 300000;
            SocketTransmissionSplitter = "\n";
            SocketTransferBufferSizeBytes = 4096;
            SocketHeartbeat = TimeSpan.FromMinutes(1);
        }

        public ConsumerType ConsumerType { get; set; }
        public string ProtocolVersion { get; set; }
        public int SocketConnectionTimeout { get; set; }
        public string SocketTransmissionSplitter { get; set; }
        /// <summary>
        /// Declared as a short, so the buffer size cannot exceed 32767.
        /// </summary>
        public short SocketTransferBufferSizeBytes { get; set; }
        public TimeSpan SocketHeartbeat { get; set; }
    }
}
