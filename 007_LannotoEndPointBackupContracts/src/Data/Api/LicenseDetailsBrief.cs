/*
 * Reports the license key, its edition, an optional trial expiry date and whether the license is
 * registered on Cmc.
 */
using Lannoto.PortalModels.CBLink.EndPoint;
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
	public class LicenseDetailsBrief
	{
		public string LicenseKey { get; set; }

		public KeyEdition LicenseKeyEdition { get; set; }

		public DateTime? TrialExpiryDate { get; set; }

		public bool IsRegisteredOnCmc { get; set; }
	}
}
