using System.IO;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

/// <summary>
/// Represents a transmission message between subscriber and target
/// </summary>
public interface ITransmission
{
    /// <summary>
    /// The checksum lets the receiver verify the message, so Send and Receive must use the same
    /// field layout and order.
    /// </summary>
    ushort GetCheckSum();

    void Send(BinaryWriter writer);

    void Receive(BinaryReader reader);
}
