/*
 * Holds everything a client needs to reach the agent service: address, port, channel name, Windows
 * credentials, a session token and five preset timeout sets. The constructor fills in working
 * defaults, and AgentServiceClientManager.GetChannelFactory reads these values to build its
 * binding, endpoint and credentials. Members marked XmlIgnore are skipped by XmlSerializer, so
 * after deserialisation they keep the constructor's values.
 */
using System;
using System.Xml.Serialization;

namespace Lannoto.Agent.Proxy
{
    /// <summary>
    ///     Contains details about a specific client connection to the WCF Remoting Agent
    /// </summary>
    public class AgentServiceConnectionDetails
    {

        /// <summary>
        /// Static and mutable, so one value is shared by every instance, and XmlSerializer does not
        /// write it with an instance.
        /// </summary>
        public static string AgentProtocolVersion = "6.5.2.0";

        public AgentServiceConnectionDetails()
        {
            UseIntegratedWindowsSecurity = true;
            // The credentials start empty and are read only when UseIntegratedWindowsSecurity is
            // turned off.
            Password = UserName = Domain = SessionToken = "";
            ServerAddress = "LOCALHOST";
            // The port is kept as a string and inserted unparsed into the endpoint URI.
            ServerPort = "35107";
            ServerWcfChannelName = "LannotoAgentService";
            OtherRegisteredLocation = "";

            // Arguments run open, close, send, receive: 30 s to open or close and 1 min per send
            // or receive.
            ShortTimeouts= new AgentServiceConnectionTimeouts(new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 1, 0),
                new TimeSpan(0, 1, 0)
            );
            MediumTimeouts = new AgentServiceConnectionTimeouts(new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 5, 0),
                new TimeSpan(0, 5, 0)
            );
            LongTimeouts = new AgentServiceConnectionTimeouts(new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(1, 0, 0),
                new TimeSpan(1, 0, 0)
            );
            // All four are TimeSpan.MaxValue, the largest span the type can hold, for every stage
            // of the connection.
            InfiniteTimeouts = new AgentServiceConnectionTimeouts(TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue
            );
            // Starts with the same values as MediumTimeouts.
            CustomTimeouts = new AgentServiceConnectionTimeouts(new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 5, 0),
                new TimeSpan(0, 5, 0)
            );
        }

        public string SessionToken { get; set; }
        public string ServerAddress { get; set; }
        public string ServerPort { get; set; }

        [XmlIgnore]
        public string ServerWcfChannelName { get; set; }

        public string OtherRegisteredLocation { get; set; }

        public string Domain { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public bool UseIntegratedWindowsSecurity { get; set; }

        [XmlIgnore]
        public AgentServiceConnectionTimeouts ShortTimeouts { get; set; }

        [XmlIgnore]
        public AgentServiceConnectionTimeouts MediumTimeouts { get; set; }

        [XmlIgnore]
        public AgentServiceConnectionTimeouts LongTimeouts { get; set; }

        [XmlIgnore]
        public AgentServiceConnectionTimeouts InfiniteTimeouts { get; set; }

        [XmlIgnore]
        public AgentServiceConnectionTimeouts CustomTimeouts { get; set; }
    }
}
