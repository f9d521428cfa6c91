/*
 * Socket message kinds; numbering skips 1, so Heartbeat is 5.
 */
namespace WelleRix.Sdk.Contracts.Enums.Socket.Transmission
{
    public enum MessageType
    {
        Handshake,
        AcknowledgeInstruction = 2,
        SendActivity,
        HandleAgentInterest,
        Heartbeat
    }
}
