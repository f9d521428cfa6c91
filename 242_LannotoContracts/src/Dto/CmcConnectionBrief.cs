/*
 * Holds server connection settings: address and port, Windows or explicit credentials, a session
 * token and remember flags.
 */
namespace Lannoto.Contracts.Dto
{
  using System;
  using System.Runtime.Serialization;

  [Serializable]
  [DataContract]
  public class CmcConnectionBrief
  {
    [DataMember]
    public int Type { get; set; }

    [DataMember]
    public string ServerAddress { get; set; }

    /// <summary>
    /// Unlike the other members, this is a public field rather than a property; its initializer
    /// gives it 36013 when the object is built with new.
    /// </summary>
    [DataMember]
    public int ServerPort = 36013;

    [DataMember]
    public bool UseIntegratedWindowsSecurity { get; set; }

    [DataMember]
    public string Domain { get; set; }

    [DataMember]
    public string Username { get; set; }

    [DataMember]
    public string Password { get; set; }

    [DataMember]
    public string SessionToken { get; set; }

    [DataMember]
    public bool RememberSettings { get; set; }

    [DataMember]
    public bool RememberMe { get; set; }
  }
}
