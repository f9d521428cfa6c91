using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatting;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	/// <summary>
	/// Status reported in operation traits.
	/// </summary>
	public enum OperationStatusTraits
	{
		InProgress,
		Success,
		Fail,
		Warning,
        Postponed,
        Disconnected
	}
}
