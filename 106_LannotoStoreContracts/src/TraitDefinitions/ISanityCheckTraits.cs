/*
 * Trace traits for a sanity check, adding the backup descriptor and job id to Category.
 */
using System;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.Tracing;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	public interface ISanityCheckTraits : ITraits
	{
		BackupOperationDescriptor BackupDescriptor { get; }
		Guid JobId { get; }
	}
}
