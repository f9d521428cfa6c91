/*
 * Holds where and how a client reaches the backup agent service: host, port and channel name for
 * the net.tcp address, the user name and password sent as message credentials, and five timeout
 * sets that BackupAgentClientManager picks from by ServiceTimeoutType. The constructor fills
 * defaults for a connection to the local machine with the fixed service user name, so callers
 * usually change only the address or credentials. Properties marked XmlIgnore are neither written
 * nor read by XmlSerializer, so a deserialized object keeps the constructor's values for them.
 */
using System;
using System.Xml.Serialization;

using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Vmb.SharedContracts.Constants;

namespace Lannoto.Services.BackupAgent.Proxy
{
    public class BackupAgentConnectionDetails : IServiceConnectionDetails
    {
        public BackupAgentConnectionDetails()
        {
            UseIntegratedWindowsSecurity = true;
            Domain = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            SessionToken = string.Empty;
            // Arguments are open, close, send, receive and inactivity, in that order: Short means
            // 30 seconds to open or close and one minute for each send, receive and idle session.
            ShortTimeouts = new BackupAgentConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1));
            MediumTimeouts = new BackupAgentConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5));
            LongTimeouts = new BackupAgentConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromHours(1),
                TimeSpan.FromHours(1),
                TimeSpan.FromHours(1));
            // TimeSpan.MaxValue in every slot; under Mono, BackupAgentProxyHelper sees an open
            // timeout this large and waits for the open without a limit.
            InfiniteTimeouts = new BackupAgentConnectionTimeouts(
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue);
            CustomTimeouts = new BackupAgentConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5));

            // These assignments run after the ones above, so Username ends as the fixed service
            // user name rather than an empty string.
            ServerAddress = "LOCALHOST";
            Username = BackupAgentUsername;
            Password = "";
            ServerPort = Ports.BackupAgent.V9DefaultPort.ToString();
            // Becomes the path after the port, so it has to match the relative address the service
            // host registers its endpoint under.
            ServerWcfChannelName = "LannotoBackupAgentService";
        }

        public string SessionToken { get; set; }

        public string ServerAddress { get; set; }

        public string ServerPort { get; set; }

        [XmlIgnore]
        public string ServerWcfChannelName { get; set; }

        public bool UseIntegratedWindowsSecurity { get; set; }

        public string Domain { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts ShortTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts MediumTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts LongTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts InfiniteTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts CustomTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts SblTimeouts { get; set; }

        /// <summary>
        /// BackupAgentUserNamePasswordValidator compares incoming names against this field to
        /// choose token checking over Windows authentication.
        /// </summary>
        public static string BackupAgentUsername = "VellarelBAUser";
    }
}
