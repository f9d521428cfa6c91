using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    /// <summary>
    /// Holds backup history reported for backup session.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ProtocolBackupHistory
    {
    }
}
