/*
 * Hosts the single ExchangeRestoreProvider instance as a WCF service on a local named pipe, with
 * 30-minute timeouts and message quotas raised to int.MaxValue. It then blocks until another
 * thread takes QuitLock and pulses it, and closes the host after that.
 */
using System;
using System.Threading;
using System.ServiceModel;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts;

namespace Lannoto.Apps.ExchangeRestore {
    class Program {
        public static readonly object QuitLock = new object();
        public static void Main()
        {
            // Main must hold QuitLock to wait on it; Monitor.Wait releases it while blocked, which
            // lets the stopping thread take it.
            lock (QuitLock)
            {
                // Passing an object rather than a type makes WCF serve every call with that one
                // instance.
                using (var host = new ServiceHost(ExchangeRestoreProvider.Instance, new System.Uri("net.pipe://localhost"))) {
                    var binding = new NetNamedPipeBinding();
                    binding.CloseTimeout = TimeSpan.FromMinutes(30.0);
                    binding.OpenTimeout = TimeSpan.FromMinutes(30.0);
                    binding.ReceiveTimeout = TimeSpan.FromMinutes(30.0);
                    binding.SendTimeout = TimeSpan.FromMinutes(30.0);
                    binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                
                    binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                    binding.ReaderQuotas.MaxDepth = int.MaxValue;
                    binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                    binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                    binding.MaxBufferPoolSize = int.MaxValue;
                    binding.MaxBufferSize = int.MaxValue;
                    binding.MaxReceivedMessageSize = int.MaxValue;

                    // The endpoint name is appended to the base pipe address given to the host.
                    host.AddServiceEndpoint(typeof(IExchangeRestoreProvider), binding, "lannoto_pipe_edb");
                    host.Open();
                    Monitor.Wait(QuitLock);
                    host.Close();
                }
            }
        }
    }
}
