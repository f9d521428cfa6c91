/*
 * Declares the result codes an agent service call reports, opted into data contract serialization,
 * and a separate plain enum of session types.
 */
using System.Runtime.Serialization;

namespace Lannoto.Agent.Interface.Data
{
  [DataContract]
  public enum AgentServiceReturnResult
  {
    /// <summary>
    /// Every member carries EnumMember; a member added without it cannot be serialized.
    /// </summary>
    [EnumMember]
    Success,
    [EnumMember]
    Error,
    [EnumMember]
    NetworkError,
    [EnumMember]
    FailedAuthentication,
    [EnumMember]
    UserNotAllowed,
    [EnumMember]
    NotInitialized,
    [EnumMember]
    IncompatibleVersion,
    [EnumMember]
    InvalidSessionToken,
    [EnumMember]
    AnotherConsoleIsRegistered,
    [EnumMember]
    ExpiredBeta,
    [EnumMember]
    ApiSessionIsRegistered
  }

  public enum AgentServiceSessionType
  {
    ManagementConsole,
    MspAgent,
    ErrorReporter,
    RestService
  }
}
