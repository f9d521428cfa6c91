/*
 * Process-wide holder for the store server address and the installation ID. Because the
 * constructor is private, it is reached only through the static Instance. It combines both values
 * into SblStoreServiceDetails on request. The installation ID can be set only once, although
 * setting the same value again is allowed.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Deduplication.Providers
{
	public sealed class StoreServiceProvider : IStoreServiceProvider
	{
		private StoreServiceProvider()
		{
		}

		private string _serverAddress;

		public string ServerAddress
		{
			get => _serverAddress;
			set
			{
				// A change is logged only when a non-empty address was set before; every set also
				// logs the new value.
				if (!string.IsNullOrEmpty(_serverAddress))
				{
					Tracer.Info("Server Address changing from: " + _serverAddress + " to: " + value, this, nameof(ServerAddress));
				}
				_serverAddress = value;
				Tracer.Info("Server Address set to: " + value, this, nameof(ServerAddress));
			}
		}

		public Guid? OptionalInstallationId
		{
			get;
			private set;
		}

		public Guid InstallationId
		{
			// Reading the ID before any set throws, instead of returning an empty Guid.
			get => OptionalInstallationId ??
				   throw new NullReferenceException("The installation ID was not set");
			set
			{
				// Setting the same ID again passes and is logged again; a different ID throws and
				// the stored one stays unchanged.
				if (OptionalInstallationId.HasValue && OptionalInstallationId != value)
				{
					throw new InvalidOperationException(
						$"Cannot change the installation ID from {OptionalInstallationId} to {value}");
				}
				OptionalInstallationId = value;
				
				Tracer.Info($"Installation ID: {value}", this);
			}
		}

		public SblStoreServiceDetails GetStoreServiceDetails()
		{
			// A missing installation ID throws inside this try, so callers get the coded
			// ALTERR_DEDUPPROVIDER_003 exception instead of the NullReferenceException.
			try
			{
				return new SblStoreServiceDetails
				(
					InstallationId
                )
				{
					Address = ServerAddress
				};
			}
			catch (Exception ex)
			{
				Tracer.Error("Default Store Service Details could not be retrieved", ex, this);
				throw new Exception("ALTERR_DEDUPPROVIDER_003");
			}
		}

		public static StoreServiceProvider Instance  = new StoreServiceProvider();
	}
}
