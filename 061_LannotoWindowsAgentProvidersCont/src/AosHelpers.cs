/*
 * Checks a connection to an AOS version 7 server by building a ServerBackupLocation from the given
 * address, credentials and ports, pairing it with a WCF connection in AosTestConnection, and
 * testing with the current Vmb service version. A failure is logged as a warning and rethrown, so
 * the method signals success only by returning normally.
 */
using System;
using System.Reflection;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.AosV7;
using Lannoto.Store.AosV7.Wcf;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    public static class AosHelpers
    {
        public static void TestConnection(string serverAddress, string username, string password,
            int controlPort, int dataPort, ITraceSource logger)
        {
            // The declaring type is passed as the log source for both messages; logging is skipped
            // entirely when logger is null.
            var className = MethodBase.GetCurrentMethod().DeclaringType;

            logger?.Info($"Starting AOS connection test on {serverAddress}, " +
                         $"control port: {controlPort}, " +
                         $"data port: {dataPort}, " +
                         $"username: {username}...", className);

            var serverLocation = new ServerBackupLocation
            {
                ServerAddress = serverAddress,
                Username = username,
                Password = password,
                ControlPort = controlPort,
                DataPort = dataPort,
                AosVersion = ServerBackupLocation.AosVersions.Version7
            };
            var connection = new AosWcfConnection();

            var aosService = new AosTestConnection(connection, serverLocation);

            try
            {
                aosService.TestConnection(Lannoto.Contracts.OffsiteServer.Service.ServiceVersions.Current.Vmb);
            }
            catch (Exception ex)
            {
                logger?.Warn($"AOS connection test failed: {ex.Message}", className);
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }
    }
}
