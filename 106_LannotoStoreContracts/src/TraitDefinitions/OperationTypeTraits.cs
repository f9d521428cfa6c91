using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatting;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	/// <summary>
	/// Kind of operation reported in traits.
	/// </summary>
	public enum OperationTypeTraits
	{
		TargetBackup,
		Maintenance,
        EntityRetention
    }
}
