/*
 * Groups the four WCF binding timeouts that GetChannelFactory copies onto a NetTcpBinding. The
 * parameterless constructor gives 30 s open and close and 1 hour send and receive.
 */
using System;

namespace Lannoto.SubAgent.Proxy
{
  public class SubAgentServiceConnectionTimeouts
  {
    public TimeSpan OpenTimeout { get; set; }

    public TimeSpan CloseTimeout { get; set; }

    public TimeSpan SendTimeout { get; set; }

    public TimeSpan ReceiveTimeout { get; set; }


    public SubAgentServiceConnectionTimeouts()
    {
      OpenTimeout = new TimeSpan(0, 0, 30);
      CloseTimeout = new TimeSpan(0, 0, 30);
      SendTimeout = new TimeSpan(1, 0, 0);
      ReceiveTimeout = new TimeSpan(1, 0, 0);
    }

    public SubAgentServiceConnectionTimeouts(TimeSpan open, TimeSpan close, TimeSpan send, TimeSpan receive)
    {
      OpenTimeout = open;
      CloseTimeout = close;
      SendTimeout = send;
      ReceiveTimeout = receive;
    }
  }
}
