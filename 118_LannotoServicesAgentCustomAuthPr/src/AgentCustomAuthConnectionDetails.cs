/*
 * Holds the settings the custom-auth client connects with: server address, port and channel name,
 * credentials, and six timeout profiles read by AgentCustomAuthClientManager. The constructor
 * fills every property with a default. XmlSerializer calls that constructor when loading, so a
 * loaded instance keeps the defaults for each property marked XmlIgnore, including all timeout
 * profiles.
 */
using System;
using System.Xml.Serialization;
using Lannoto.Contracts.Interfaces.Proxy;

namespace Lannoto.Services.Agent.CustomAuth.Proxy
{
    public class AgentCustomAuthConnectionDetails : IServiceConnectionDetails
    {
        public const string ProtocolVersion = "0.0.0.1";
        /// <summary>
        /// A mutable static, not a constant: AgentCustomAuthUserNamePasswordValidator compares
        /// incoming user names with its current value, and each new instance copies that value into
        /// Username.
        /// </summary>
        public static string AgentUsername = "VellarelCustomAuthUser2";

        public AgentCustomAuthConnectionDetails()
        {
            UseIntegratedWindowsSecurity = true;
            ServerAddress = "localhost";
            ServerPort = 36023.ToString();
            ServerWcfChannelName = "LannotoAgentCustomAuthService";

            Domain = string.Empty;
            Username = AgentUsername;
            Password = string.Empty;
            SessionToken = string.Empty;

            // Arguments run open, close, send, receive, inactivity. Sbl below is the only profile
            // with a one-minute open and close and a receive timeout longer than its send timeout:
            // 5 min to send, 10 min to receive.
            ShortTimeouts = new AgentCustomAuthConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0));
            MediumTimeouts = new AgentCustomAuthConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0));
            LongTimeouts = new AgentCustomAuthConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(1, 0, 0), new TimeSpan(1, 0, 0), new TimeSpan(1, 0, 0));
            // TimeSpan.MaxValue in every slot; AgentCustomAuthProxyHelper's Mono open path skips
            // its timed wait for a value this large.
            InfiniteTimeouts = new AgentCustomAuthConnectionTimeouts(TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue);
            CustomTimeouts = new AgentCustomAuthConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0));
            SblTimeouts = new AgentCustomAuthConnectionTimeouts(new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0), new TimeSpan(0, 5, 0), new TimeSpan(0, 10, 0), new TimeSpan(0, 10, 0));
        }

        public string SessionToken { get; set; }
        public string ServerAddress { get; set; }
        public string ServerPort { get; set; }

        [XmlIgnore]
        public string BackupAgentId { get; set; }  // Not Required for CustomAuthService but cant be made optional on the interface

        [XmlIgnore]
        public string ServerWcfChannelName { get; set; }
        public bool UseIntegratedWindowsSecurity { get; set; }


        public string Domain { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Unlike the timeout profiles, this property has no XmlIgnore, so it is written out
        /// together with Username, Domain and SessionToken when the object is serialized.
        /// </summary>
        public string Password { get; set; }

        // Do Not Serialize to Disk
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
    }
}
