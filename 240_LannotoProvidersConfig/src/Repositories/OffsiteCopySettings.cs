/*
 * Maps rows of the offsite copy setting table onto OffsiteCopySetting objects through the shared
 * Repository base, converting each column with the injected database's parser.
 */
using System;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Schema = Lannoto.Providers.Config.Helpers.Schema;

namespace Lannoto.Providers.Config.Repositories
{
    public class OffsiteCopySettings : Repository<OffsiteCopySetting>, IOffsiteCopySettings
    {
        private readonly IDatabase database;

        public OffsiteCopySettings(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            if (database == null)
                throw new ArgumentNullException("database");
            this.database = database;
        }

        /// <summary>
        /// Fills ID, MultipleLocationsEnabled and MaximumLocationsAllowed in place on the caller's
        /// object, converting columns looked up by schema name to string, bool and int.
        /// </summary>
        protected override void Map(System.Data.IDataRecord record, OffsiteCopySetting offsiteCopySetting)
        {
            offsiteCopySetting.ID = database.ParseDataRowMember<string>(record[Schema.OffsiteCopySetting.OffsiteCopySettingId.Name]);
            offsiteCopySetting.MultipleLocationsEnabled = database.ParseDataRowMember<bool>(record[Schema.OffsiteCopySetting.MultipleLocationsEnabled.Name]);
            offsiteCopySetting.MaximumLocationsAllowed = database.ParseDataRowMember<int>(record[Schema.OffsiteCopySetting.MaximumLocationsAllowed.Name]);
        }

        /// <summary>
        /// Returns a default-constructed setting without running any query, so Map is not reached
        /// from here.
        /// </summary>
        public OffsiteCopySetting Get()
        {
            return new OffsiteCopySetting();
        }
    }
}
