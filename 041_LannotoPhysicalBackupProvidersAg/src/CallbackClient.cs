/*
 * Receives events pushed by the core service over the duplex channel and hands each one to the
 * ISignaler given at construction, dropping them when there is none.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using System.Collections.Generic;
using SfsEventArgs = Lannoto.PhysicalBackup.Contracts.Data.SfsEventArgs;

namespace Lannoto.PhysicalBackup.Providers.AgentService {
	public class CallbackClient : IClientCallback {
		/// <summary>
		/// May be null; every handler checks it with ?. before use.
		/// </summary>
		private readonly ISignaler _signaler;

		public CallbackClient(ISignaler signaler) {
			_signaler = signaler;
		}

		/// <summary>
		/// ISignaler.OnActivity takes a list, so each single progress update is wrapped in a
		/// one-element list.
		/// </summary>
		public void OnProgressCallback(JobProgress progressObj) {
			var item = new List<JobProgress> { progressObj };

			_signaler?.OnActivity(item);
		}

		public void OnStartFromScratchCallback(SfsEventArgs sfsEventArgs) {
			_signaler?.OnStartFromScratch(sfsEventArgs);
		}

		public void OnCmcConnectionStateCallback(CmcConnectionState cmcConnectionState) {
			_signaler?.OnCmcConnectionStateUpdate(cmcConnectionState);
		}

		public void OnLicenseChangeStateCallback(LicenseInformation licenseInformation) {
			_signaler?.OnLicenseUpdate(licenseInformation);
		}

		public void OnNotifcationCallback(NotificationDetailsBrief notificationDetailsBrief) {
			_signaler?.OnNotification(notificationDetailsBrief);
		}
	}
}
