/*
 * Connection settings for a service: address, port, session token and credentials, plus a channel
 * name and six sets of timeouts.
 */
using System.Xml.Serialization;

namespace Lannoto.Contracts.Interfaces.Proxy
{
    public interface IServiceConnectionDetails
    {
        string SessionToken { get; set; }
        string ServerAddress { get; set; }
        string ServerPort { get; set; }

        /// <summary>
        /// XmlIgnore keeps the channel name and all six timeout sets out of XML serialization.
        /// After deserializing, these members hold their defaults until they are set again.
        /// </summary>
        [XmlIgnore]
        string ServerWcfChannelName { get; set; }

        bool UseIntegratedWindowsSecurity { get; set; }
        string Domain { get; set; }
        string Username { get; set; }
        string Password { get; set; }

        [XmlIgnore]
        IServiceConnectionTimeouts ShortTimeouts { get; set; }

        [XmlIgnore]
        IServiceConnectionTimeouts MediumTimeouts { get; set; }

        [XmlIgnore]
        IServiceConnectionTimeouts LongTimeouts { get; set; }

        [XmlIgnore]
        IServiceConnectionTimeouts InfiniteTimeouts { get; set; }

        [XmlIgnore]
        IServiceConnectionTimeouts CustomTimeouts { get; set; }

        [XmlIgnore]
        IServiceConnectionTimeouts SblTimeouts { get; set; }
    }
}
