/*
 * Write contract for license details over the read contract. It covers default and
 * perpetual-by-version lookups, create, upsert, update, SMA updates, and deletes by key or id
 * list.
 */
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface ILicenses : ILicensesRead
	{
		IEnumerable<LicenseDetails> GetDefault(bool includeDeleted = false);

		List<LicenseDetails> GetPerpetualLicensesByVersion(string version, bool includeDeleted = false);
		string Create(LicenseDetails licenseDetails, bool protectTrialEndDate);
		/// <summary>
		/// Upsert and Update take the same four flags. These choose whether the default flag,
		/// technical contact and expiring-subscription notification state are overwritten, and
		/// whether the trial end date is protected.
		/// </summary>
		void Upsert(LicenseDetails licenseDetails, bool overwriteIsDefaultFlag, bool overwriteTechnicalContact, bool overwriteExpiringSubscriptionNotificationSent, bool protectTrialEndDate);
		void Update(LicenseDetails licenseDetails, bool overwriteIsDefaultFlag, bool overwriteTechnicalContact, bool overwriteExpiringSubscriptionNotificationSent, bool protectTrialEndDate);
		void UpdateSma(string licenseId, bool smaActive, System.DateTime? smaExpiryDate, string smaRenewalLink);
		void Delete(string licenseKey, bool licenseIsMarkedAsDeleted = false);
		void Delete(IEnumerable<string> ids, bool licensesAreMarkedAsDeleted = false);
		void CleanUpLicense();
	}
}
