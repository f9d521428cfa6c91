using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HyperV
{
  /// <summary>
  /// The RCT WMI exception
  /// </summary>
  [Serializable]
  public class RctWmiException : Exception
  {
    /// <summary>
    /// The error/status code.
    /// </summary>
    public readonly UInt32 WmiErrorCode;
    
    /// <summary>
    /// Constructor
    /// </summary>
    public RctWmiException() {}

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="message">The message</param>
    public RctWmiException(string message) : base(message) {}

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="message">The message</param>
    /// <param name="innerException">The inner exception</param>
    public RctWmiException(string message, Exception innerException) : base(message, innerException) {}

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="wmiErrorCode">The error/status code.</param>
    public RctWmiException(uint wmiErrorCode)
    {
      // This overload leaves Message as the base default, so callers that need text must read
      // WmiErrorCode.
      this.WmiErrorCode = wmiErrorCode;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="message">The message</param>
    /// <param name="wmiErrorCode">The error/status code.</param>
    public RctWmiException(string message, uint wmiErrorCode) : base(message)
    {
      // WmiErrorCode stays 0 in the overloads that do not take a code, so a 0 can mean either no
      // code was given or a real code of 0.
      this.WmiErrorCode = wmiErrorCode;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="message">The message</param>
    /// <param name="innerException">The inner exception</param>
    /// <param name="wmiErrorCode">The error/status code.</param>
    public RctWmiException(string message, Exception innerException, uint wmiErrorCode) : base(message, innerException)
    {
      // The serialization constructor below does not restore WmiErrorCode, so the code is 0 once
      // the exception crosses a serialization boundary.
      this.WmiErrorCode = wmiErrorCode;
    }

    /// <summary>
    /// RCT WMI Exception constructor.
    /// </summary>
    /// <param name="info">The serialization information.</param>
    /// <param name="context">The streaming context.</param>
    protected RctWmiException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  }
}
