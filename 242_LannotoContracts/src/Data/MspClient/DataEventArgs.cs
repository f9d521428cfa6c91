using System;
using WelleRix.Contracts.Dto.Instructions;

namespace Lannoto.Contracts.Data.MspClient
{
    /// <summary>
    /// An instruction received from the signaler: its id, who sent it and its raw payload.
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        public string Id { get; set; }

        public string SenderId { get; set; }

        public ClientType SenderType { get; set; }

        public string Payload { get; set; }
    }
}
