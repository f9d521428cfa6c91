using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HyperV
{
  /// <summary>
  /// Defines a set of constants used throughout the application.
  /// </summary>
  [DataContract]
  public static class Constants
  {
    /// <summary>
    /// Max number of failures alloweed before we raise a failed connection exception.
    /// </summary>
    [DataMember]
    public const int MaxFailures = 10;
    /// <summary>
    /// The mlliseconds in which to wait after a successful connection to the parent hyper-v host.
    /// </summary>
    [DataMember]
    public const int PollTimeoutConnectedInMilliseconds = 5000;
    /// <summary>
    /// The milliseconds in which to wait after a failed connection to the parent hyper-v host.
    /// </summary>
    [DataMember]
    public const int PollTimeoutDisconnectedInMilliseconds = 30000;
    /// <summary>
    /// The milliseconds in which to wait after a failed communication with the Queue.
    /// </summary>
    [DataMember]
    public const int PollTimeoutQueuedInMilliseconds = 60000;
    /// <summary>
    /// The frequency used to check the queue for quues messages
    /// </summary>
    [DataMember]
    public const int QueueFrequencyInMilliseconds = 2000;
    /// <summary>
    /// The frequency used to reset jobs that do not complete in Service Store
    /// </summary>
    [DataMember]
    public const int JobTimeoutHandlingFrequencyInMilliseconds = 2000;
    /// <summary>
    /// Timeout for Hyper-V calls in seconds, default is one hour.
    /// </summary>
    [DataMember]
    public static int PollTimeoutInSeconds = 3600;
    /// <summary>
    /// Timeout for Hyper-V calls in milliseconds, default is one hour. Will update the millisecond timeout if and only if you modify <code>Poll timeout in seconds</code> via registry!!!
    /// </summary>
    [DataMember]
    public static int PollTimeoutInMilliseconds = PollTimeoutInSeconds * 1000;
  }
}
