namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  /// <summary>
  /// Holds a welcome message text and a flag marking it as beta.
  /// </summary>
  public class CmcWelcomeMessageBrief
  {
    [DataMember]
    public bool IsBeta { get; set; }

    [DataMember]
    public string Message { get; set; }
  }
}
