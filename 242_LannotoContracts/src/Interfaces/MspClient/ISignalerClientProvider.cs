/*
 * Declares a signaler socket client that opens and keeps a connection, listens for incoming data
 * raised through DataReceivedHandler, and sends acknowledgements and progress back. ActiveMode is
 * writable here but read-only on IMspProvider.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.MspClient;

namespace Lannoto.Contracts.Interfaces.MspClient
{
    public interface ISignalerClientProvider
    {
        bool Listening { get; }
        bool SocketOpened { get; }
        int ActiveMode { get; set; }

        void Connect();
        void Handshake();
        void Heartbeat();
        void StartListeningAsync();
        void AcknowledgeInstruction(AcknowledgeInstructionDatum acknowledgeInstruction);
        void SendActivity(List<ProgressContainer> progress);
        void Disconnect();
        void Stop();

        event EventHandler<DataEventArgs> DataReceivedHandler;
    }
}
