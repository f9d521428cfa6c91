/*
 * Keeps one shared CertificateCache that returns an X509Certificate2 per name, storing each name's
 * certificate at most once per process. A miss takes the instance lock and then a named system
 * mutex, so CertificateGenerator.GetOrGenerateCertificate runs one caller at a time across threads
 * and across processes opening the same mutex name. Later calls for a stored name skip the mutex.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Utils
{
    public sealed class CertificateCache
    {
        public static CertificateCache Instance = new CertificateCache();
        private readonly Dictionary<string, X509Certificate2> _certificates = new Dictionary<string, X509Certificate2>();

        private CertificateCache()
        {
        }

        public X509Certificate2 GetCertificate(string name)
        {
            // The lock covers both the lookup and the miss path, so concurrent first calls wait
            // here and the Add below never meets a duplicate key.
            lock (this)
            {
                X509Certificate2 cert;
                if (_certificates.TryGetValue(name, out cert))
                {
                    Tracer.Info("Got certificate " + name + ":" + cert.Thumbprint, this);
                }
                else
                {
                    Tracer.Debug("Getting certificate " + name, this);
                    // The elapsed time logged on success includes waiting for the mutex.
                    var sw = Stopwatch.StartNew();

                    const string GetOrGenerateCertificateMutexName = "VellarelSBLCertificateMutex94BA9C15ED7C41AFADF19BFE28EC2A54";
                    bool createdNew;
                    // The mutex is opened unowned and createdNew only feeds the trace below;
                    // disposing it closes this handle after the release in the finally block.
                    using (var continuousBackupMutex = new Mutex(
                        initiallyOwned: false,
                        name: GetOrGenerateCertificateMutexName,
                        createdNew: out createdNew))
                    {
                        Tracer.Info($"Acquiring mutex ({(createdNew ? "new" : "existing")})", this);
                        // WaitOne can throw AbandonedMutexException when another process died
                        // holding the mutex; the mutex is then owned by this thread all the same.
                        bool acquiredMutex;
                        try
                        {
                            acquiredMutex = continuousBackupMutex.WaitOne();
                        }
                        catch (AbandonedMutexException)
                        {
                            acquiredMutex = true;
                        }
                        // If generation throws, nothing is cached, the mutex is still released and
                        // the exception reaches the caller, so the next call for that name tries
                        // again.
                        try
                        {
                            cert = CertificateGenerator.GetOrGenerateCertificate(name);
                            _certificates.Add(name, cert);
                            Tracer.Info("Obtained certificate " + name + ":" + cert.Thumbprint + " in " + sw.Elapsed.FormatTimeSpanAsHumanReadable(), this);
                        }
                        finally
                        {
                            if (acquiredMutex)
                            {
                                Tracer.Info("Releasing mutex", this);
                                continuousBackupMutex.ReleaseMutex();
                            }
                        }
                    }
                }
                return cert;
            }
        }
    }
}
