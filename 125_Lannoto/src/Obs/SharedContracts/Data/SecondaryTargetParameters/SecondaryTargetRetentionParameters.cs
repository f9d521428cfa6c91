/*
 * Carries retention settings per VM, keyed by a string, together with the kind of retention run to
 * perform on a secondary target.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters
{
	public class SecondaryTargetRetentionParameters : BaseSecondaryTargetParameters
	{
		[DataMember]
		public Dictionary<string, RetentionSettings> VmsRetentionSettings { get; set; }
 
		[DataMember]
		public RetentionType RetentionType { get; set; }
	}
}
