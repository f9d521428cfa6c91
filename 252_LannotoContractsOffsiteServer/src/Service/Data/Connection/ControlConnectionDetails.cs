/*
 * Holds the settings for reaching the control service: address, port, credentials, channel name
 * and five timeout sets, plus static protocol version values shared by all instances. The
 * constructor fills in defaults, so a new instance starts with a local server address, empty
 * credentials and preset timeouts. The timeout sets are marked XmlIgnore, so they are neither
 * written to nor read from XML. Because XmlSerializer runs the parameterless constructor, a
 * deserialized instance holds the constructor's timeout values.
 */
using System;
using System.Xml.Serialization;
using Lannoto.Common.Backup;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Connection
{
    public class ControlConnectionDetails
    {
        /// <summary>
        /// Each timeout set below takes open, close, send and receive in that order. For example,
        /// the short set allows 30 seconds to open or close and one minute to send or receive.
        /// </summary>
        public ControlConnectionDetails()
        {
            Password = "";
            UserName = "";
            ServerAddress = "LOCALHOST";
            ServerPort = 35116;

            ServerWcfChannelName = "OffsiteServerRestService";
            ShortTimeouts = new ServiceConnectionTimeouts(
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 1, 0),
                new TimeSpan(0, 1, 0));

            MediumTimeouts = new ServiceConnectionTimeouts(
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 5, 0),
                new TimeSpan(0, 5, 0));

            LongTimeouts = new ServiceConnectionTimeouts(
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(1, 0, 0),
                new TimeSpan(1, 0, 0));

            InfiniteTimeouts = new ServiceConnectionTimeouts(
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue);

            // The custom set starts with the same values as the medium set: 30 seconds to open or
            // close and five minutes to send or receive.
            CustomTimeouts = new ServiceConnectionTimeouts(
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 0, 30),
                new TimeSpan(0, 5, 0),
                new TimeSpan(0, 5, 0));
        }

        /// <summary>
        /// These are static, so the constructor does not set them and any change applies to every
        /// instance.
        /// </summary>
        public static string ProtocolVersion = "7.0.32.0";
        public static string ReplicationProtocolVersion = "8.0.0.0";

        public static readonly ProductProtocolVersion ProductProtocolVersion = new ProductProtocolVersion("AOS", 1, 1);

        /// <summary>
        /// Replaces whatever user name was set with the fixed control user name constant and stores
        /// the given password. PasswordHash is left unchanged.
        /// </summary>
        public void SetAuthentictedDetails(string password)
        {
            UserName = LannotoAosControlUsername;
            Password = password;
        }
        
        /// <summary>
        /// The constructor gives ServerPort a value, but BaseUrl, UseHttps and PasswordHash are not
        /// set there and start as null, false and null.
        /// </summary>
        public int? ServerPort { get; set; }
        public string ServerAddress { get; set; }
        public string BaseUrl { get; set; }
        public bool UseHttps { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string PasswordHash { get; set; }

        public string ServerWcfChannelName { get; set; }

        [XmlIgnore]
        public ServiceConnectionTimeouts ShortTimeouts { get; set; }

        [XmlIgnore]
        public ServiceConnectionTimeouts MediumTimeouts { get; set; }

        [XmlIgnore]
        public ServiceConnectionTimeouts LongTimeouts { get; set; }

        [XmlIgnore]
        public ServiceConnectionTimeouts InfiniteTimeouts { get; set; }

        [XmlIgnore]
        public ServiceConnectionTimeouts CustomTimeouts { get; set; }

        public const string LannotoAosControlUsername = "LannotoAosControlUsername0001";
    }

    /// <summary>
    /// Groups the four channel timeouts. The parameterless constructor gives them the same values
    /// as the long set in ControlConnectionDetails.
    /// </summary>
    public class ServiceConnectionTimeouts
    {
        public TimeSpan OpenTimeout { get; set; }
        public TimeSpan CloseTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }

        public ServiceConnectionTimeouts()
        {
            OpenTimeout = new TimeSpan(0, 0, 30); //30 secs
            CloseTimeout = new TimeSpan(0, 0, 30);
            SendTimeout = new TimeSpan(1, 0, 0);
            ReceiveTimeout = new TimeSpan(1, 0, 0);
        }

        public ServiceConnectionTimeouts(TimeSpan open, TimeSpan close, TimeSpan send, TimeSpan receive)
        {
            OpenTimeout = open;
            CloseTimeout = close;
            SendTimeout = send;
            ReceiveTimeout = receive;
        }
    }
}
