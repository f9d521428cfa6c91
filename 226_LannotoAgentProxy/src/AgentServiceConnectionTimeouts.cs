/*
 * Groups the four WCF binding timeouts that GetChannelFactory copies onto a NetTcpBinding as one
 * selectable set.
 */
using System;

namespace Lannoto.Agent.Proxy
{
    public class AgentServiceConnectionTimeouts
    {
        /// <summary>
        /// These defaults equal LongTimeouts in AgentServiceConnectionDetails: 30 s to open and
        /// close, 1 hour to send and receive.
        /// </summary>
        public AgentServiceConnectionTimeouts()
        {
            OpenTimeout = new TimeSpan(0, 0, 30);
            CloseTimeout = new TimeSpan(0, 0, 30);
            SendTimeout = new TimeSpan(1, 0, 0);
            ReceiveTimeout = new TimeSpan(1, 0, 0);
        }

        /// <summary>
        /// The positional order is open, close, send, receive. Callers pass the values by position,
        /// so swapping arguments swaps the limits.
        /// </summary>
        public AgentServiceConnectionTimeouts(TimeSpan open,
            TimeSpan close,
            TimeSpan send,
            TimeSpan receive)
        {
            this.OpenTimeout = open;
            this.CloseTimeout = close;
            this.SendTimeout = send;
            this.ReceiveTimeout = receive;
        }

        public TimeSpan OpenTimeout { get; set; }
        public TimeSpan CloseTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
    }
}
