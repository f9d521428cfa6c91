/*
 * Gathers the settings for exposing a location as a share: name, description and path, an account
 * triple with a flag for creating a new user, a separate Auth triple, and an IP address.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Runtime.Serialization;

  #region UI.Mod
  #endregion

  [DataContract]
  public class SharingOptionsBrief
  {
    #region Serializable Properties

    [DataMember]
    public string ShareName { get; set; }

    [DataMember]
    public string ShareDescription { get; set; }

    [DataMember]
    public string ShareAsPath { get; set; }

    [DataMember]
    public bool CreateNewUserAccount { get; set; }

    [DataMember]
    public string Domain { get; set; }

    [DataMember]
    public string Username { get; set; }

    [DataMember]
    public string Password { get; set; }

    /// <summary>
    /// A second, independent set of credentials; nothing in this class ties it to Domain, Username
    /// and Password above.
    /// </summary>
    [DataMember]
    public string AuthDomain { get; set; }

    [DataMember]
    public string AuthUsername { get; set; }

    [DataMember]
    public string AuthPassword { get; set; }

    [DataMember]
    public string IpAddress { get; set; }

    #endregion Serializable Properties
  }
}
