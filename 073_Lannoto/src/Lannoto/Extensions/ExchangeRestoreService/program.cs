/*
 * Hosts the exchange restore provider singleton as a WCF service on a local named pipe, then
 * blocks until another thread holding QuitLock pulses it, after which the host is closed.
 */
using Lannoto.Extensions.ExchangeRestoreService;
using System;
using System.ServiceModel;

namespace Lannoto.Extensions.ExchangeRestoreService
{
    class program
    {
        public static readonly object QuitLock = new object();

        public static void Main()
        {
            lock (QuitLock)
            using (ServiceHost host = new ServiceHost(
                ExchangeRestoreProvider.Instance,
                new Uri("net.pipe://localhost")))
            {
                // Thirty-minute timeouts and int.MaxValue quotas lift the binding defaults, so
                // long restore calls and large messages are not cut off.
                var pipe = new NetNamedPipeBinding()
                {
                    CloseTimeout = TimeSpan.FromMinutes(30),
                    OpenTimeout = TimeSpan.FromMinutes(30),
                    ReceiveTimeout = TimeSpan.FromMinutes(30),
                    SendTimeout = TimeSpan.FromMinutes(30),
                };
                pipe.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                pipe.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                pipe.ReaderQuotas.MaxDepth = int.MaxValue;
                pipe.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                pipe.ReaderQuotas.MaxArrayLength = int.MaxValue;
                pipe.MaxBufferPoolSize = int.MaxValue;
                pipe.MaxBufferSize = int.MaxValue;
                pipe.MaxReceivedMessageSize = int.MaxValue;

                host.AddServiceEndpoint(
                    typeof(Lannoto.Contracts.Interfaces.FileLevelRestore.IExchangeRestoreProvider),
                    pipe,
                    "lannoto_pipe_edb");
                host.Open();
                // Wait releases QuitLock while blocked, so the thread that pulses it can take the
                // lock.
                System.Threading.Monitor.Wait(QuitLock);
                host.Close();
            }
        }
    }
}
