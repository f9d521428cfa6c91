/*
 * Holds settings for connecting to a server: connection type, address and port, credentials or
 * integrated Windows security, remember flags, a session token and a product version.
 */
namespace Lannoto.Contracts.Dto
{
  using System;
  using System.Runtime.Serialization;

  [DataContract]
  public class ConnectionBrief
  {
    /// <summary>
    /// Defaults point at the local machine: type 1, address LOCALHOST, port 36014, integrated
    /// Windows security on and settings not remembered. Domain, Username and Password stay null
    /// until they are set.
    /// </summary>
    public ConnectionBrief()
    {
      this.Type = 1;
      this.UseIntegratedWindowsSecurity = true;
      this.RememberSettings = false;
      this.ServerAddress = "LOCALHOST";
      this.ServerPort = 36014;
    }

    [DataMember]
    public int Type { get; set; }

    [DataMember]
    public string ServerAddress { get; set; }

    [DataMember]
    public int ServerPort { get; set; }

    [DataMember]
    public bool UseIntegratedWindowsSecurity { get; set; }

    [DataMember]
    public string Domain { get; set; }

    [DataMember]
    public string Username { get; set; }

    [DataMember]
    public string Password { get; set; }

    [DataMember]
    public bool RememberSettings { get; set; }

    [DataMember]
    public string ProductVersion { get; set; }

    [DataMember]
    public string SessionToken { get; set; }

    [DataMember]
    public bool RememberMe { get; set; }
  }
}
