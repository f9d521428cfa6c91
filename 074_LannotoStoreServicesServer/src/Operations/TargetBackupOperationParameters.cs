/*
 * Holds the parameters of a target backup operation on top of the realm parameters. It checks them
 * when the object is built and writes them into a property dictionary.
 */
using System;
using System.Collections.Generic;

using Lannoto.Store.Contracts;

namespace Lannoto.Store.Services.Server.Operations
{
	class TargetBackupOperationParameters : RealmOperationParameters
	{
		public readonly EntityIdentifier EntityIdentifier;
		public readonly Guid StoreId;
		public readonly BackupTargetTypes BackupTargetType;

		public TargetBackupOperationParameters(EntityIdentifier entityIdentifier, Guid storeId, Guid realmId,
			BackupTargetTypes backupTargetType) : base(realmId)
		{
			if (entityIdentifier == null) throw new ArgumentNullException(nameof(entityIdentifier));
			// An empty store ID is treated like a missing argument and rejected just like a null
			// entity.
			if (storeId == Guid.Empty) throw new ArgumentNullException(nameof(storeId));

			EntityIdentifier = entityIdentifier;
			StoreId = storeId;
			BackupTargetType = backupTargetType;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			// Base properties are written first, so any key written below with the same name
			// replaces the base value.
			base.RenderTo(props);

			EntityIdentifier.RenderTo(props);
			props["StoreId"] = StoreId;
			props["BackupTargetType"] = BackupTargetType;
		}
	}
}
