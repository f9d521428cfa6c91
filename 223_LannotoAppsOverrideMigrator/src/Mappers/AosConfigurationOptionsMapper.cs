/*
 * Maps the "AosConfiguration" override section onto OBSConfigOptions properties, using the base
 * mapper's name matching unchanged; only the section key and the ambiguity check are its own.
 */
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.OptionSupport;
using Lannoto.Store.Kernel;
using System.Collections.Generic;

namespace Lannoto.Apps.OverrideMigrator.Mappers
{
	class AosConfigurationOptionsMapper : BaseOptionsMapper<OBSConfigOptions>
	{
		public const string MigrationKey = "AosConfiguration";
		protected override string migrationKey => MigrationKey;

		public AosConfigurationOptionsMapper(IProfileFolderProvider profileFolderProvider) : base(profileFolderProvider)
		{
		}

		#region Interface implementation

		/// <summary>
		/// Always false, so this mapper never stops the run.
		/// </summary>
		public override bool HasAmbiguousOptions(IEnumerable<string> mappedOptions)
		{
			return false;
		}
		#endregion
	}
}
