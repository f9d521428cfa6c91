/*
 * The five settable TimeSpan timeouts of one connection class: open, close, send, receive and
 * inactivity.
 */
using System;

namespace Lannoto.Contracts.Interfaces.Proxy
{
    public interface IServiceConnectionTimeouts
    {
        TimeSpan OpenTimeout { get; set; }

        TimeSpan CloseTimeout { get; set; }

        TimeSpan SendTimeout { get; set; }

        TimeSpan ReceiveTimeout { get; set; }

        TimeSpan InactivityTimeout { get; set; }
    }
}
