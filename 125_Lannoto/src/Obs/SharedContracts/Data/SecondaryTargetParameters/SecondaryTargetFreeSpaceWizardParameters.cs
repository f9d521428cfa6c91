/*
 * Carries retention cutoff overrides for a free-space wizard run on a secondary target, as a
 * serialized array field.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters
{
	[DataContract]
	public class SecondaryTargetFreeSpaceWizardParameters : BaseSecondaryTargetParameters
	{
		[DataMember]
		public RetentionParameters[] CutoffOverrides;
	}
}
