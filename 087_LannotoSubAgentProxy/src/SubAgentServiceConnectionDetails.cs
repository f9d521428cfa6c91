/*
 * Holds the settings a client uses to reach the sub-agent service, and the constructor fills each
 * property with a default: the built-in user name, local host, port, channel name and five timeout
 * sets. GetChannelFactory reads these to build the endpoint URI, the credentials and the binding
 * timeouts. XmlSerializer writes only the user, password, address, port and registered-location
 * properties. The channel name and the timeout sets are XmlIgnore, so after deserialisation they
 * keep the values set in the constructor.
 */
using System;
using System.Xml.Serialization;

namespace Lannoto.SubAgent.Proxy
{
  /// <summary>
  /// Contains all connection settings to connect to a SubAgent running on the server 
  /// </summary>
  public class SubAgentServiceConnectionDetails
  {
    /// <summary>
    /// The default equals the name UserNamePassValidator treats as the built-in account; any other
    /// name is checked as a Windows user.
    /// </summary>
    public string Username { get; set; }

    public string Password { get; set; }

    public string ServerAddress { get; set; }

    /// <summary>
    /// Kept as text and inserted into the endpoint URI as is.
    /// </summary>
    public string ServerPort { get; set; }

    [XmlIgnore]
    public string ServerWcfChannelName { get; set; }

    public string OtherRegisteredLocation { get; set; }

    [XmlIgnore]
    public SubAgentServiceConnectionTimeouts ShortTimeouts { get; set; }

    [XmlIgnore]
    public SubAgentServiceConnectionTimeouts MediumTimeouts { get; set; }

    [XmlIgnore]
    public SubAgentServiceConnectionTimeouts LongTimeouts { get; set; }

    [XmlIgnore]
    public SubAgentServiceConnectionTimeouts InfiniteTimeouts { get; set; }

    [XmlIgnore]
    public SubAgentServiceConnectionTimeouts CustomTimeouts { get; set; }
    
    public SubAgentServiceConnectionDetails()
    {
      Username = "LannotoSubAgentUser";
      Password = "";

      ServerAddress = "LOCALHOST";
      ServerPort = "35108";
      ServerWcfChannelName = "LannotoSubAgentService";

      string defaultValueForRegisteredLocation = @"";
      OtherRegisteredLocation = defaultValueForRegisteredLocation;

      // Short: 30 s open and close, 1 min send and receive.
      SubAgentServiceConnectionTimeouts shortDefaultTimeouts = new SubAgentServiceConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0));
      ShortTimeouts = shortDefaultTimeouts;

      SubAgentServiceConnectionTimeouts mediumDefaultTimeouts = new SubAgentServiceConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0));
      MediumTimeouts = mediumDefaultTimeouts;

      SubAgentServiceConnectionTimeouts longDefaultTimeouts = new SubAgentServiceConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(1, 0, 0), new TimeSpan(1, 0, 0));
      LongTimeouts = longDefaultTimeouts;

      // TimeSpan.MaxValue for all four timeouts.
      SubAgentServiceConnectionTimeouts infiniteDefaultTimeouts = new SubAgentServiceConnectionTimeouts(TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue);
      InfiniteTimeouts = infiniteDefaultTimeouts;

      //Set to what we need, ie 5 minute long timeouts
      SubAgentServiceConnectionTimeouts customDefaultTimeouts = new SubAgentServiceConnectionTimeouts(mediumDefaultTimeouts.OpenTimeout, mediumDefaultTimeouts.CloseTimeout, mediumDefaultTimeouts.SendTimeout, mediumDefaultTimeouts.ReceiveTimeout);
      // A separate instance holding copies of the medium values, so changing CustomTimeouts does
      // not alter MediumTimeouts.
      CustomTimeouts = customDefaultTimeouts;
    }
  }
}
