/*
 * Trace traits for an operation: its type, id, start time and status, on top of the Category every
 * ITraits carries.
 */
using System;
using Lannoto.Common.Backup;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.Tracing;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	public interface IOperationTraits : ITraits
	{
		OperationTypeTraits OperationType { get; }
		Guid OperationId { get; }
		DateTimeOffset StartTime { get; }
		OperationStatusTraits Status { get; }
	}
}
