/*
 * Stores and reads links between accounts and replication hosts in the account host link table,
 * where each link may also point to a backup location. Each write builds an insert or delete query
 * through the database's query builder and runs it on a command from the base context, returning
 * true when at least one row changed. The two list reads join the link table to the backup
 * location table with a left join and to the replication host table with an inner join. They then
 * build each extended link in order: link columns, then host columns, then a local or data store
 * location chosen by the location type column. A separate grouped query counts links for every
 * replication host not flagged as removed.
 */
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using System;
using System.Collections.Generic;
using System.Data;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Vmb.SharedContracts.Data.Config;
using AccountHostLink = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema.AccountHostLink;
using BackupLocation = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema.BackupLocation;
using ReplicationHost = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema.ReplicationHost;
using AccountHostLinkData = Lannoto.Contracts.OffsiteServer.Data.Config.AccountHostLink;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
	/// <summary>
	/// Repository for link rows; the read methods also call the Map override directly, alongside
	/// the host and location mappers below.
	/// </summary>
	public class AccountHostLinks : Repository<AccountHostLinkData>, IAccountHostLinks
	{
		/// <summary>
		/// Supplies query builders and ParseDataRowMember for converting column values, while
		/// commands come from the base Context.
		/// </summary>
		private readonly IDatabase database;

		public AccountHostLinks(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
			: base(context, repositoryProvider)
		{
			// Only this argument is checked here; context and repositoryProvider go to the base
			// constructor as given.
			if (database == null)
			{
				throw new ArgumentNullException("database");
			}

			this.database = database;
		}

		/// <summary>
		/// Reads the five link columns by their schema names, so any reader passed in must expose
		/// all of them.
		/// </summary>
		protected override void Map(IDataRecord record, AccountHostLinkData hostLink)
		{
			hostLink.Id = this.database.ParseDataRowMember<string>(record[AccountHostLink.Id.Name], false);
			hostLink.AccountId = this.database.ParseDataRowMember<string>(record[AccountHostLink.AccountId.Name], false);
			hostLink.ReplicatonHostId = this.database.ParseDataRowMember<string>(record[AccountHostLink.ReplicatonHostId.Name], false);
			hostLink.BackupLocationFk = this.database.ParseDataRowMember<string>(record[AccountHostLink.BackupLocationFk.Name], false);
			hostLink.IsDefault = this.database.ParseDataRowMember<bool>(record[AccountHostLink.IsDefault.Name], false);
		}

		/// <summary>
		/// Only meaningful on a row that joined the replication host table; host type is parsed
		/// with true as the second argument, unlike the string columns.
		/// </summary>
		void MapHost(IDataRecord record, AccountHostLinkEx hostLink)
		{
			hostLink.HostType = this.database.ParseDataRowMember<HostType>(record[ReplicationHost.HostType.Name], true);
			hostLink.HostLabel = this.database.ParseDataRowMember<string>(record[ReplicationHost.HostLabel.Name], false);
			hostLink.HostAddress = this.database.ParseDataRowMember<string>(record[ReplicationHost.HostAddress.Name], false);
		}

		/// <summary>
		/// Reads from the joined backup location columns; the device id goes through SetDeviceId
		/// rather than a property setter.
		/// </summary>
		void MapLocal(IDataRecord record, LocalBackupLocation localBackupLocation)
		{
			localBackupLocation.ID = this.database.ParseDataRowMember<string>(record[BackupLocation.BackupLocationId.Name], false);
			localBackupLocation.Description = this.database.ParseDataRowMember<string>(record[BackupLocation.Description.Name], false);
			localBackupLocation.VolumeName = this.database.ParseDataRowMember<string>(record[BackupLocation.VolumeName.Name], false);
			localBackupLocation.VolumeSerialNumber = this.database.ParseDataRowMember<string>(record[BackupLocation.VolumeSerialNumber.Name], false);
			localBackupLocation.SetDeviceId(this.database.ParseDataRowMember<string>(record[BackupLocation.DeviceId.Name], false));
			localBackupLocation.FileSystem = this.database.ParseDataRowMember<string>(record[BackupLocation.FileSystem.Name], false);
			localBackupLocation.Directory = this.database.ParseDataRowMember<string>(record[BackupLocation.Directory.Name], false);
			localBackupLocation.Size = this.database.ParseDataRowMember<long>(record[BackupLocation.Size.Name], false);
		}

		/// <summary>
		/// Reads only id, name, description and volume name; the local-only columns such as size
		/// and directory are not read for a data store.
		/// </summary>
		void MapDataStore(IDataRecord record, DataStoreBackupLocation dataStoreBackupLocation)
		{
			dataStoreBackupLocation.ID = this.database.ParseDataRowMember<string>(record[BackupLocation.BackupLocationId.Name], false);
			dataStoreBackupLocation.Name = this.database.ParseDataRowMember<string>(record[BackupLocation.Name.Name], false);
			dataStoreBackupLocation.Description = this.database.ParseDataRowMember<string>(record[BackupLocation.Description.Name], false);
			dataStoreBackupLocation.VolumeName = this.database.ParseDataRowMember<string>(record[BackupLocation.VolumeName.Name], false);
		}

		/// <summary>
		/// Inserts all five columns, including the backup location key, and returns true when the
		/// insert affected at least one row.
		/// </summary>
		public bool Link(AccountHostLinkData link)
		{
			IQueryBuilder builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Insert;
			builder.SelectFromTable(AccountHostLink.TableName);

			// Any id the caller set is replaced, so after the call the passed object carries the
			// id that was stored.
			link.Id = Guid.NewGuid().ToString();
			builder.Inserts = new Dictionary<string, object>
			{
				{ AccountHostLink.Id.Name, link.Id },
				{ AccountHostLink.AccountId.Name, link.AccountId },
				{ AccountHostLink.ReplicatonHostId.Name, link.ReplicatonHostId },
				{ AccountHostLink.BackupLocationFk.Name, link.BackupLocationFk },
				{ AccountHostLink.IsDefault.Name, link.IsDefault }
			};

			string query = builder.BuildQuery("Link");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// The generated id is not returned, so a link made here can only be found again by reading
		/// by account id or listing all links.
		/// </summary>
		public bool Link(string accountId, string replicationHostId, bool isDefault)
		{
			IQueryBuilder builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Insert;
			builder.SelectFromTable(AccountHostLink.TableName);

			// No backup location column is written here; Get and GetByAccountId list such rows
			// with no BackupLocation.
			builder.Inserts = new Dictionary<string, object>
			{
				{ AccountHostLink.Id.Name, Guid.NewGuid().ToString() },
				{ AccountHostLink.AccountId.Name, accountId },
				{ AccountHostLink.ReplicatonHostId.Name, replicationHostId },
				{ AccountHostLink.IsDefault.Name, isDefault }
			};

			string query = builder.BuildQuery("Link");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Deletes the single link with this id; returns false when no row matched.
		/// </summary>
		public bool UnLink(string id)
		{
			IQueryBuilder builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Delete;
			builder.SelectFromTable(AccountHostLink.TableName);

			builder.AddWhere(AccountHostLink.Id.Name, Comparison.Equals, id);

			string query = builder.BuildQuery("UnLink");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Deletes every link of the account; true when at least one was removed, false when the
		/// account had none.
		/// </summary>
		public bool UnLinkByAccountId(string accountId)
		{
			IQueryBuilder builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Delete;
			builder.SelectFromTable(AccountHostLink.TableName);

			builder.AddWhere(AccountHostLink.AccountId.Name, Comparison.Equals, accountId);

			string query = builder.BuildQuery("UnLinkByAccountId");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Deletes every link that points to this host, whatever account it belongs to.
		/// </summary>
		public bool UnLinkByReplicationHostId(string replicationHostId)
		{
			IQueryBuilder builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Delete;
			builder.SelectFromTable(AccountHostLink.TableName);

			builder.AddWhere(AccountHostLink.ReplicatonHostId.Name, Comparison.Equals, replicationHostId);

			string query = builder.BuildQuery("UnLinkByReplicationHostId");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Returns the account's links with host details and any backup location, or an empty list
		/// when nothing matches.
		/// </summary>
		public List<AccountHostLinkEx> GetByAccountId(string accountId)
		{
			List<AccountHostLinkEx> linksResult = new List<AccountHostLinkEx>();

			IQueryBuilder builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Select;
			builder.SelectFromTable(AccountHostLink.TableName);
			builder.SelectAllColumns();

			// The left join keeps links that have no backup location; the inner join keeps only
			// links whose host exists.
			builder.AddJoin(JoinType.LeftJoin,
				BackupLocation.TableName,
				BackupLocation.BackupLocationId.Name,
				Comparison.Equals,
				AccountHostLink.TableName,
				AccountHostLink.BackupLocationFk.Name,
				ComparisonMode.SqliteDefault);

			builder.AddJoin(JoinType.InnerJoin,
				ReplicationHost.TableName,
				ReplicationHost.HostId.Name,
				Comparison.Equals,
				AccountHostLink.TableName,
				AccountHostLink.ReplicatonHostId.Name,
				ComparisonMode.SqliteDefault);

			// Without this filter the query is the same as the one in Get.
			builder.AddWhere(AccountHostLink.AccountId.Name, Comparison.Equals, accountId);

			string query = builder.BuildQuery("GetByAccountId");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						AccountHostLinkEx link = new AccountHostLinkEx();
						Map(reader, link);
						MapHost(reader, link);
						// The column is DBNull when the left join found no location for the link
						// (or the stored type is null), and that case maps to Unknown instead of
						// being parsed.
						var locationType = reader[BackupLocation.LocationType.Name] is DBNull ? Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Unknown : this.database.ParseDataRowMember<Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType>(reader[BackupLocation.LocationType.Name], true);

						// Only Local and DataStore attach a location; any other value, Unknown
						// included, adds the link with host data only, e.g. a link made by the
						// three-argument Link.
						switch (locationType)
						{
							case Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Local:
								LocalBackupLocation localBackupLocation = new LocalBackupLocation();
								MapLocal(reader, localBackupLocation);
								// No host relation is read for a local location, so this is set to
								// null explicitly.
								localBackupLocation.ConnectedToHost = null;
								link.BackupLocation = localBackupLocation;
								break;
							case Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.DataStore:
								DataStoreBackupLocation dataStoreBackupLocation = new DataStoreBackupLocation();
								MapDataStore(reader, dataStoreBackupLocation);
								link.BackupLocation = dataStoreBackupLocation;
								break;
						}
						linksResult.Add(link);
					}
				}
			}

			return linksResult;
		}

		/// <summary>
		/// Same query, mapping and location choice as GetByAccountId but for all accounts; links
		/// whose host row is missing are dropped by the inner join.
		/// </summary>
		public List<AccountHostLinkEx> Get()
		{
			List<AccountHostLinkEx> linksResult = new List<AccountHostLinkEx>();

			IQueryBuilder builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Select;
			builder.SelectFromTable(AccountHostLink.TableName);
			builder.SelectAllColumns();

			builder.AddJoin(JoinType.LeftJoin,
				BackupLocation.TableName,
				BackupLocation.BackupLocationId.Name,
				Comparison.Equals,
				AccountHostLink.TableName,
				AccountHostLink.BackupLocationFk.Name,
				ComparisonMode.SqliteDefault);

			builder.AddJoin(JoinType.InnerJoin,
				ReplicationHost.TableName,
				ReplicationHost.HostId.Name,
				Comparison.Equals,
				AccountHostLink.TableName,
				AccountHostLink.ReplicatonHostId.Name,
				ComparisonMode.SqliteDefault);

			string query = builder.BuildQuery("Get");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						AccountHostLinkEx link = new AccountHostLinkEx();
						Map(reader, link);
						MapHost(reader, link);
						var locationType = reader[BackupLocation.LocationType.Name] is DBNull ? Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Unknown : this.database.ParseDataRowMember<Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType>(reader[BackupLocation.LocationType.Name], true);

						switch (locationType)
						{
							case Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Local:
								LocalBackupLocation localBackupLocation = new LocalBackupLocation();
								MapLocal(reader, localBackupLocation);
								localBackupLocation.ConnectedToHost = null;
								link.BackupLocation = localBackupLocation;
								break;
							case Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.DataStore:
								DataStoreBackupLocation dataStoreBackupLocation = new DataStoreBackupLocation();
								MapDataStore(reader, dataStoreBackupLocation);
								link.BackupLocation = dataStoreBackupLocation;
								break;
						}
						linksResult.Add(link);
					}
				}
			}

			return linksResult;
		}

		/// <summary>
		/// Maps each host id to its number of links. The right join keeps hosts that have no links,
		/// and a SQL count over a column skips nulls, so such a host gets 0. For example, host A
		/// with two links and host B with none give {A: 2, B: 0}.
		/// </summary>
		public Dictionary<string, int> GetConfiguredByHostIdCount()
		{
			Dictionary<string, int> hostIdCounts = new Dictionary<string, int>();
			IQueryBuilder builder = this.database.GetQueryBuilder();

			// The aggregate is built with a null third argument, and its result is read below
			// under the link host id column name.
			string[] columns =
			{
				ReplicationHost.HostId.Name,
				builder.BuildAggregation(AccountHostLink.ReplicatonHostId.Name, AggregationType.Count, null)
			};

			builder.QueryType = QueryType.Select;
			builder.SelectColumns(columns);
			builder.SelectFromTable(AccountHostLink.TableName);

			builder.AddJoin(JoinType.RightJoin,
				ReplicationHost.TableName,
				ReplicationHost.HostId.Name,
				Comparison.Equals,
				AccountHostLink.TableName,
				AccountHostLink.ReplicatonHostId.Name,
				ComparisonMode.SqliteDefault);

			// Hosts flagged as removed are left out even when links still point to them.
			builder.AddWhere(ReplicationHost.Removed.Name, Comparison.Equals, false, ComparisonMode.SqliteDefault);

			// Grouping by host id yields one row per host, which keeps the Add below from meeting
			// a repeated key.
			builder.GroupBy(new GroupByClause(ReplicationHost.HostId.Name, ComparisonMode.SqliteDefault));

			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = builder.BuildQuery("GetConfiguredByHostIdCount");
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						string hostId = this.database.ParseDataRowMember<string>(reader[ReplicationHost.HostId.Name], false);
						// Relies on the aggregate being returned under the link host id column
						// name, as the column list above builds it.
						int linkCount = this.database.ParseDataRowMember<int>(reader[AccountHostLink.ReplicatonHostId.Name], false);
						hostIdCounts.Add(hostId, linkCount);
					}
				}
			}

			return hostIdCounts;
		}
	}
}
