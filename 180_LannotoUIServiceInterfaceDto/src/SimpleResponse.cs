/*
 * Generic result envelope for a service call: a Success flag and a string Data payload. Error
 * details are split into code, header and message, plus integer display type and severity. An
 * optional follow-up Operation and Action is flagged by HasAction. With no constructor, every
 * field starts false, zero or null.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Runtime.Serialization;
  
  #region UI.Mod

  #endregion

  [DataContract]
  public class SimpleResponse
  {
    #region Serializable Properties

    [DataMember] 
    public bool Success { get; set; }

    [DataMember]
    public string Data { get; set; }

    [DataMember]
    public int ReturnResultCode { get; set; }

    [DataMember]
    public string ErrorCode { get; set; }

    [DataMember]
    public string ErrorHeader { get; set; }

    [DataMember]
    public string ErrorMessage { get; set; }

    [DataMember]
    public int ErrorDisplayType { get; set; }

    [DataMember]
    public int ErrorMessageSeverity { get; set; }

    [DataMember] 
    public bool HasAction { get; set; }
    
    [DataMember] 
    public string Operation { get; set; }

    [DataMember] 
    public string Action { get; set; }

    #endregion    
  }
}
