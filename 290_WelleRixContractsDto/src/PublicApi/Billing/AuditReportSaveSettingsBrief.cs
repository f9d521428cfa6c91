/*
 * Pairs an account activity filter with a list of IP strings; IsRequired makes data-contract
 * deserialization fail when either member is absent.
 */
using WelleRix.Contracts.Dto.PublicApi.AccountActivity;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
	[Serializable]
	[DataContract]
	public class AuditReportSaveSettingsBrief
	{
		[DataMember(IsRequired = true)]
		public AccountActivityFilter AccountActivityFilter { get; set; }

		[DataMember(IsRequired = true)]
		public List<string> WhiteListedIps { get; set; }
	}
}
