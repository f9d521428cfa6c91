/*
 * Connection settings for the offsite server UI service, with defaults for integrated Windows
 * security, the local host, a fixed port and channel name, and five timeout sets.
 */
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using System;
using dto = Lannoto.Contracts.OffsiteServer.Data.Config;
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Connection
{
    public class UiConnectionDetails
    {
        public const string LannotoAosUiUsername = "VellarelAosUiUsername0001";

        public UiConnectionDetails()
        {
            UseIntegratedWindowsSecurity = true;
            Password = "";
            UserName = "";
            Domain = "";
            SessionToken = "";
            ServerAddress = "LOCALHOST";
            ServerPort = 36050;
            ServerWcfChannelName = "OffsiteServerUiService";
            // Short set: two 30-second values and two one-minute values; the medium and long sets
            // keep the first two and raise the last two to five minutes and one hour.
            ShortTimeouts = new ServiceConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1));
            MediumTimeouts = new ServiceConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5));
            LongTimeouts = new ServiceConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromHours(1),
                TimeSpan.FromHours(1));
            // Every value is TimeSpan.MaxValue, so this set in effect has no limit.
            InfiniteTimeouts = new ServiceConnectionTimeouts(
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue,
                TimeSpan.MaxValue);
            // Starts equal to the medium set; it is a separate object, so it can be replaced or
            // changed without touching MediumTimeouts.
            CustomTimeouts = new ServiceConnectionTimeouts(
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5));
        }


        public bool UseIntegratedWindowsSecurity { get; set; }

        /// <summary>
        /// Nullable, although the constructor sets 36050; a caller can still set it back to null.
        /// </summary>
        public int? ServerPort { get; set; }

        public string ServerAddress { get; set; }

        public string BaseUrl { get; set; }

        /// <summary>
        /// Not set in the constructor, so it starts false.
        /// </summary>
        public bool UseHttps { get; set; }

        public string Domain { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string PasswordHash { get; set; }

        public string ServerWcfChannelName { get; set; }

        public string SessionToken { get; set; }

        /// <summary>
        /// The timeout sets are excluded from XML serialization, so an instance read back with
        /// XmlSerializer keeps the values its constructor assigned.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ServiceConnectionTimeouts ShortTimeouts { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public ServiceConnectionTimeouts MediumTimeouts { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public ServiceConnectionTimeouts LongTimeouts { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public ServiceConnectionTimeouts InfiniteTimeouts { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public ServiceConnectionTimeouts CustomTimeouts { get; set; }
    }
}
