/*
 * Kinds of socket event, implicitly numbered from 0, so Activity is the default.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public enum SocketEventType
    {
        Activity,
        License,
        Heartbeat,
        Session,
        StartFromScratch,
        CmcConnectionState,
        Notification
    }
}
