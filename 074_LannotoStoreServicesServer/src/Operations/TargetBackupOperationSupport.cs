/*
 * Decides whether a target backup operation may start, given the operations already registered; it
 * throws rather than returning a result. The store must first have a configured backup location.
 * The new operation's ID must not already be in the dictionary. No other target backup may match
 * it on store, entity and primary-or-not classification. Each conflict is traced before the
 * exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Config;
using Lannoto.Store.Services.Server.Traces;

namespace Lannoto.Store.Services.Server.Operations
{
	class TargetBackupOperationSupport : IOperationSupport
	{
		private readonly ConfigManager configManager;

		private readonly ITraceSource Tracer = ServiceTracing.Tracer;

		public TargetBackupOperationSupport(ConfigManager configManager)
		{
			this.configManager = configManager;
		}


		public void CheckOperationCanStart(OperationData operationData, IDictionary<Guid, OperationData> operations)
		{
			// The cast assumes the parameters of this operation type are
			// TargetBackupOperationParameters; any other type throws InvalidCastException.
			var operationParameters = (TargetBackupOperationParameters)(operationData.Parameters);

			if (!configManager.TryGetBackupLocation(operationParameters.StoreId, out _))
			{
				throw new ArgumentException($"Store ID {operationParameters.StoreId} is not configured");
			}

			if (operations.TryGetValue(operationData.OperationId, out OperationData otherOperation))
			{
				Tracer.Error($"Conflicting operation: ID {operationData.OperationId:N}", otherOperation.Parameters,
					this);
				throw new InvalidOperationException("An operation with the same ID is running");
			}

			// Two backups conflict only when the store, the entity (compared with object.Equals)
			// and the primary flag all match; for example, a primary and a non-primary backup of
			// one entity may run together.
			var conflictingOperations = operations.Where(kvp => kvp.Value.OperationType == OperationType.TargetBackup)
												  .Select(kvp => new
												  {Id = kvp.Key, Parameters = (TargetBackupOperationParameters)kvp.Value.Parameters})
												  .Where(kvp => operationParameters.StoreId == kvp.Parameters.StoreId &&
																object.Equals(operationParameters.EntityIdentifier,
																	kvp.Parameters.EntityIdentifier) &&
																operationParameters.BackupTargetType.IsPrimaryBackup() ==
																kvp.Parameters.BackupTargetType.IsPrimaryBackup());
			// The query is lazy, so Any and the loop each run the filter over the dictionary
			// again.
			if (conflictingOperations.Any())
			{
				foreach (var operation in conflictingOperations)
				{
					Tracer.Error($"Conflicting operation: ID {operation.Id:N}", operation.Parameters, this);
				}

				throw new InvalidOperationException(
					"The operation cannot run at this time as a conflicting operation is running");
			}
		}
	}
}
