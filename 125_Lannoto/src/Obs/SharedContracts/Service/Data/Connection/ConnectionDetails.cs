/*
 * Holds the settings for reaching the offsite server's control service: address, port, channel
 * name, credentials and five sets of connection timeouts. The constructor fills in defaults, so a
 * new instance points at LOCALHOST port 36001 with empty credentials. SetAuthenticatedDetails
 * later swaps in the fixed control user name together with a given password.
 */
using System;
using System.Xml.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Connection
{
	public class ControlConnectionDetails
	{
		/// <summary>
		/// Fixed user name that SetAuthenticatedDetails writes into UserName, replacing any earlier
		/// value.
		/// </summary>
		public const string
			LannotoAosControlUsername
				= @"LannotoAosControlUsername0001" ;

		public ControlConnectionDetails()
		{
			Password = "";
			UserName = "";
			ServerAddress = "LOCALHOST";
			ServerPort = 36001;
			ServerWcfChannelName = "OffsiteServerRestService";
			// Each set is given as open, close, send, receive. Short allows 30 s to open or close
			// and 1 min to send or receive. Medium and Custom allow 5 min, Long allows 1 h, and
			// Infinite uses TimeSpan.MaxValue for all four.
			ShortTimeouts
				= new ServiceConnectionTimeouts(
					new TimeSpan(0, 0, 30)
					, new TimeSpan(0, 0, 30)
					, new TimeSpan(0, 1, 0)
					, new TimeSpan(0, 1, 0));

			MediumTimeouts
				= new ServiceConnectionTimeouts(
					new TimeSpan(0, 0, 30)
					, new TimeSpan(0, 0, 30)
					, new TimeSpan(0, 5, 0)
					, new TimeSpan(0, 5, 0));

			LongTimeouts
				= new ServiceConnectionTimeouts(
					new TimeSpan(0, 0, 30)
					, new TimeSpan(0, 0, 30)
					, new TimeSpan(1, 0, 0)
					, new TimeSpan(1, 0, 0));

			InfiniteTimeouts
				= new ServiceConnectionTimeouts(
					TimeSpan.MaxValue
					, TimeSpan.MaxValue
					, TimeSpan.MaxValue
					, TimeSpan.MaxValue);

			CustomTimeouts =
				new ServiceConnectionTimeouts(
					new TimeSpan(0, 0, 30),
					new TimeSpan(0, 0, 30),
					new TimeSpan(0, 5, 0),
					new TimeSpan(0, 5, 0));
		}

		public int ServerPort { get; set; }

		public string ServerAddress { get; set; }

		/// <summary>
		/// Not set by the constructor, so BaseUrl and PasswordHash start null and UseHttps starts
		/// false.
		/// </summary>
		public string BaseUrl { get; set; }

		public bool UseHttps { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string PasswordHash { get; set; }

		public string ServerWcfChannelName { get; set; }

		/// <summary>
		/// XmlIgnore keeps every timeout set out of XML serialization, so an instance read back
		/// from XML keeps the constructor's defaults.
		/// </summary>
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

		public void SetAuthenticatedDetails(string password)
		{
			UserName = LannotoAosControlUsername;
			Password = password;
		}
	}

	public class ServiceConnectionTimeouts
	{
		public TimeSpan OpenTimeout { get; set; }

		public TimeSpan CloseTimeout { get; set; }

		public TimeSpan SendTimeout { get; set; }

		public TimeSpan ReceiveTimeout { get; set; }

		/// <summary>
		/// These defaults match the Long set: 30 s to open and close, 1 h to send and receive.
		/// </summary>
		public ServiceConnectionTimeouts()
		{
			OpenTimeout = new TimeSpan(0, 0, 30);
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
