/*
 * Plain holder for the five WCF timeouts of one connection profile; the constructor sets them in
 * the order open, close, send, receive, inactivity, which is the order
 * AgentCustomAuthConnectionDetails uses to build its profiles.
 */
using System;
using Lannoto.Contracts.Interfaces.Proxy;

namespace Lannoto.Services.Agent.CustomAuth.Proxy
{
    public class AgentCustomAuthConnectionTimeouts : IServiceConnectionTimeouts
    {
        public AgentCustomAuthConnectionTimeouts(TimeSpan open, TimeSpan close, TimeSpan send, TimeSpan receive, TimeSpan inactivity)
        {
            OpenTimeout = open;
            CloseTimeout = close;
            SendTimeout = send;
            ReceiveTimeout = receive;
            InactivityTimeout = inactivity;
        }

        public TimeSpan OpenTimeout { get; set; }
        public TimeSpan CloseTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
        public TimeSpan InactivityTimeout { get; set; }
    }
}
