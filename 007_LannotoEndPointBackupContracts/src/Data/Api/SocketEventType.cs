/*
 * Fifteen event kinds numbered zero to fourteen in declaration order, so inserting a member shifts
 * the value of every later one.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    /// <summary>
    /// Main Cloud Manager events types.
    /// </summary>
    public enum SocketEventType
    {
        Activity,
        License,
        Heartbeat,
        Session,
        StartFromScratch,
        CmcConnectionState,
        Notification,
        EpmConnectionState,
        EndpointCounts,
        JobProgress,
        SfsJob,
        UserSession,
        /// <summary>
        /// The three StateChanged kinds are values separate from CmcConnectionState, License and
        /// Session.
        /// </summary>
        CmcConnectionStateChanged,
        LicenseStateChanged,
        SessionStateChanged
    }
}
