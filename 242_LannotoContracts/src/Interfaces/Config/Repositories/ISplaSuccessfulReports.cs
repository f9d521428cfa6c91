/*
 * Repository for SplaSuccessfulReport records. A report can be found by id, by licence key, month
 * and year, or listed per licence key. Create returns the new string id or ids, and Delete takes
 * ids.
 */
using Lannoto.Contracts.Data.Licensing;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface ISplaSuccessfulReports
	{
		SplaSuccessfulReport Get(string id);

		SplaSuccessfulReport Get(string licenseKey, int month, int year);

		/// <summary>
		/// descendingOrder defaults to true, so callers that leave it out get a descending list.
		/// </summary>
		IEnumerable<SplaSuccessfulReport> GetByLicenseKey(string licenseKey, bool descendingOrder = true);

		IEnumerable<SplaSuccessfulReport> Get();

		string Create(SplaSuccessfulReport splaSuccessfulReport);

		IEnumerable<string> Create(IEnumerable<SplaSuccessfulReport> splaSuccessfulReports);

		void Update(SplaSuccessfulReport splaSuccessfulReport);

		void Update(IEnumerable<SplaSuccessfulReport> splaSuccessfulReports);

		void Delete(string id);

		void Delete(IEnumerable<string> ids);
	}
}
