/*
 * Query criteria for account activity: caller identity, Offset and Limit, an optional UTC date
 * range, list filters for accounts, apps and action types, search text, entity types and a month
 * count.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.AccountActivity
{
	[DataContract]
	public class AccountActivityFilter
	{
		[DataMember]
		public string CallerAccountEntityId { get; set; }

		/// <summary>
		/// Holds a string, not a bool.
		/// </summary>
		[DataMember]
		public string CallerAccountIsPrimary { get; set; }

		[DataMember]
		public string CallerAccountId { get; set; }

		[DataMember]
		public int Offset { get; set; }

		[DataMember]
		public int Limit { get; set; }

		/// <summary>
		/// Both range bounds are nullable, so either may be left unset.
		/// </summary>
		[DataMember]
		public DateTime? DateTimeUtcFrom { get; set; }

		[DataMember]
		public DateTime? DateTimeUtcTo { get; set; }

		[DataMember]
		public List<string> AccountIds { get; set; }

		/// <summary>
		/// The list filters are null unless set, and callers must allow for that.
		/// </summary>
		[DataMember]
		public List<CloudApp> CloudApps { get; set; }

		[DataMember]
		public List<AuditActionType> AuditActionTypes { get; set; }

		[DataMember]
		public string SearchText { get; set; }

		[DataMember]
		public EntityTypeFilter EntityTypes { get; set; }

		[DataMember]
		public int MonthsToReturn { get; set; }
	}
}
