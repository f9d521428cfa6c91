/*
 * Operation kinds recorded in IOperationTraits.OperationType; TargetBackup is zero.
 */
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	public enum OperationTypeTraits
	{
		TargetBackup,
		Maintenance,
        EntityRetention,
        Restore
    }
}
