/*
 * Extension that copies the four connection fields of an EPM connection state into a brief
 * registration status; calling it on a null state throws NullReferenceException.
 */
using Lannoto.EndPointBackup.Contracts.Data.Manager;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer.Mappers
{
    public static class EpmMappers
    {
        public static EpmRegistrationStatusBrief ToEpmRegistartionStatus(this EpmConnectionState epmConnectionState)
        {
            var response = new EpmRegistrationStatusBrief
            {
                EpmConnectionStatus = epmConnectionState.EpmConnectionStatus,
                LastAttemptedReConnect = epmConnectionState.LastAttemptedReConnect,
                NextAttemptedReConnect = epmConnectionState.NextAttemptedReConnect,
                IsEpmServerAddressSet = epmConnectionState.IsEpmServerAddressSet
            };
            return response;
        }
    }
}
