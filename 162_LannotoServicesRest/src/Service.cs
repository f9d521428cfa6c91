using System;
using Lannoto.Base.Security;
using Lannoto.Common.Tracing;
using Lannoto.Factories;
using Lannoto.Services.Rest.Library;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;

namespace Lannoto.Services.Rest
{
	internal class Service : ServiceBase
    {
		private ServiceHost serviceHost = null;
		private RestServiceProviderFactory providerFactory = null; //only hier, as if just one of the services is running, we need this for sure

		private IContainer components = null;

		public Service()
		{
			InitializeComponent();
		}

		public void Start(string[] args)
		{
			this.OnStart(args);
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				// Banner and system info are logged only once per provider factory; OnStop clears
				// it, so a restart logs again.
				if (providerFactory == null)
				{
					providerFactory = new RestServiceProviderFactory();

					Tracer.Banner(GetType().FullName, this);

					Tracer.TraceSystemInfo(this, (props) =>
					{
						props["Protocol Version"] = "1.0.0.0";
					});
				}

				// The named mutex serializes startup across processes that share the certificate
				// setup.
				const string SESSIONTOKENMUTEXNAME = "Lannoto Startup Sync Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3";

				using (var mutex = new Mutex(false, SESSIONTOKENMUTEXNAME))
				{
					var acquired = false;
					try
					{
						// A timeout after 20 seconds is not treated as an error; setup still runs,
						// only without ownership of the mutex.
						try
						{
							acquired = mutex.WaitOne(TimeSpan.FromSeconds(20));
						}
						catch (AbandonedMutexException)
						{
							// An abandoned mutex is still owned by this thread, so it has to be
							// released below.
							acquired = true;
						}
						CertificateGenerator.ConfigureCertificate(36015.ToString(), CertificateGenerator.Names.RestServiceSSLCertificate);

						serviceHost = RestServiceFactory.BuildService(new RestService(providerFactory));
					}
					catch (AbandonedMutexException)
					{
						// An abandoned mutex is still owned by this thread, so it has to be
						// released below.
						acquired = true;
					}
					finally
					{
						try
						{
							if (acquired)
								mutex.ReleaseMutex();
						}
						//Releasing the mutex should never fail, but if it does happen, the problem should
						//be handled upstream. The mutex will be released when the application terminates anyway.
						catch (Exception) { }
					}
				}
			}
			catch (Exception ex)
			{
				Tracer.Info("Service start failed: " + ex, this);
				throw;
			}
		}

		protected override void OnStop()
		{
			//Long running cleanups can cause the SCM to time out. Thus,
			//if this is done within this method, it needs to take no longer than 100ms.
			Tracer.Info("Stopping service", this);

			try
			{
				serviceHost?.Close();
			}
			catch
			{
				//all Hell break loose because a Stop() was on a partially open service
			}
			finally
			{
				// The field is cleared even if Close throws, so a later start or stop never reuses
				// a faulted host.
				serviceHost = null;
			}

			try
			{
				providerFactory?.Dispose();
			}
			catch
			{
			}
			finally
			{
				providerFactory = null;
			}

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			this.ServiceName = "Service";
		}
	}
}
