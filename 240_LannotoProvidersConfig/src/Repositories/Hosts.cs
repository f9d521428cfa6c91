/*
 * Reads, writes and deletes host rows through a query builder, turning each row of the host table
 * (left-joined to the credential table in most reads) into a HostBase or Host object. Every read
 * path runs Map first to copy plain columns. Optional steps follow: MapEncryptionKeyOverride and
 * MapAuthenticationToken swap a stored protected-data reference for the secret it names, the
 * credential mappers build a credential by its type, MapVirtualMachines and MapRepositoryPools
 * pull related lists from other repositories by host ID, and
 * SetManagementServerConnectionDetailsForHost copies connection data from the host's cluster.
 * Writes build column dictionaries with MapHostValues and the small Map*Values helpers. Secrets
 * live in protected data while the host row keeps only their reference, so setting or deleting a
 * secret touches both places, and creation makes credentials and clusters before the host insert
 * and stores the token after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using ProtectedData = Lannoto.Contracts.Data.Config.ProtectedData;

namespace Lannoto.Providers.Config.Repositories
{
	/// <summary>
	/// Repository over HostBase that serves both IHosts and IHostsRead. Every query method builds
	/// SQL text with the builder from database, runs it through a command from the inherited
	/// Context, and disposes command and reader before returning.
	/// </summary>
	public class Hosts : Repository<HostBase>, IHosts, IHostsRead
	{
		/// <summary>
		/// Supplies the query builders and ParseDataRowMember, which turns raw column values into
		/// typed results in every mapper here.
		/// </summary>
		private readonly IDatabase database;

		/// <summary>
		/// Context and repository provider go to the base class; only the database reference is
		/// checked here, so a null database fails at construction rather than at the first query.
		/// </summary>
		public Hosts(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
			: base(context, repositoryProvider)
		{
			if (database is null)
				throw new ArgumentNullException("database");

			this.database = database;
		}

		/// <summary>
		/// Copies the plain host columns of the current reader row into host. It does no lookups,
		/// so the secret columns still hold references afterwards. The other mappers read host.ID,
		/// HostType, ClusterId and UseManagementServerConnection, so this has to run before them on
		/// each row.
		/// </summary>
		protected override void Map(IDataRecord record, HostBase host)
		{
			host.ID = database.ParseDataRowMember<string>(record[Schema.Host.HostId.Name]);
			host.HostName = database.ParseDataRowMember<string>(record[Schema.Host.HostName.Name]);
			// Writes store the type as an int, and Enum.Parse also accepts numeric text, so "2"
			// yields the member whose value is 2; names match case-insensitively. A null or
			// unrecognised value throws instead of defaulting.
			host.HostType = (HostType)Enum.Parse(typeof(HostType), database.ParseDataRowMember<string>(record[Schema.Host.HostType.Name]), true);
			host.HostLabel = database.ParseDataRowMember<string>(record[Schema.Host.HostLabel.Name]);
			host.HostAddress = database.ParseDataRowMember<string>(record[Schema.Host.HostAddress.Name]);
			host.SsoAddress = database.ParseDataRowMember<string>(record[Schema.Host.HostSsoAddress.Name]);
			// Ports are stored as one '|'-separated string, the reverse of MapHostValues:
			// "443|902" becomes [443, 902]. A null or empty column leaves HostPorts null rather
			// than an empty list, and a part that is not a number makes Convert.ToInt32 throw
			// FormatException.
			host.HostPorts = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Schema.Host.HostPorts.Name])) ? database.ParseDataRowMember<string>(record[Schema.Host.HostPorts.Name]).Split('|').ToList().ConvertAll<int>(Convert.ToInt32) : null;
			// The flag is read as an int and converted, so any non-zero value counts as true.
			host.AutoBackupAllVms = Convert.ToBoolean(database.ParseDataRowMember<int>(record[Schema.Host.AutoBackupAllVms.Name]));
			// Holds the protected-data reference at this point; MapEncryptionKeyOverride replaces
			// it with the secret, and read paths that skip that call hand out the reference
			// itself.
			host.EncryptionKeyOverride = database.ParseDataRowMember<string>(record[Schema.Host.EncryptionKeyOverride.Name]);
			// Like the override above, this is a reference until MapAuthenticationToken resolves
			// it.
			host.AuthenticationToken = database.ParseDataRowMember<string>(record[Schema.Host.AuthenticationToken.Name]);
			host.ClusterId = database.ParseDataRowMember<string>(record[Schema.Host.ClusterFk.Name]);
			host.LicenseKeyId = database.ParseDataRowMember<string>(record[Schema.Host.LicenseKeyFk.Name]);
			host.HardwareId = database.ParseDataRowMember<string>(record[Schema.Host.HardwareId.Name]);
			host.ExternalIdentifier = database.ParseDataRowMember<string>(record[Schema.Host.ExternalIdentifier.Name]);
			host.Version = database.ParseDataRowMember<string>(record[Schema.Host.Version.Name]);
			// An empty or null status becomes Unknown; otherwise the stored int or name is parsed
			// case-insensitively.
			host.HostAccessibiltyStatus = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Schema.Host.AccessibilityStatus.Name])) ? (HostAccessibilityStatus)Enum.Parse(typeof(HostAccessibilityStatus), database.ParseDataRowMember<string>(record[Schema.Host.AccessibilityStatus.Name]), true) : HostAccessibilityStatus.Unknown;
			host.Removed = database.ParseDataRowMember<bool>(record[Schema.Host.Removed.Name]);
			// NULL falls back to the per-type default, which relies on HostType having been set
			// earlier in this method; moving this line above that assignment would pick the
			// default for the wrong type.
			host.MaxConcurrency = record[Schema.Host.MaxConcurrency.Name] == DBNull.Value ? HostBase.GetDefaultConcurrency(host.HostType) : Convert.ToInt32(database.ParseDataRowMember<int>(record[Schema.Host.MaxConcurrency.Name]));
			// A NULL offsite limit reads as 1.
			host.MaxOffsiteConcurrency = record[Schema.Host.MaxOffsiteConcurrency.Name] == DBNull.Value ? 1 : Convert.ToInt32(database.ParseDataRowMember<int>(record[Schema.Host.MaxOffsiteConcurrency.Name]));
			host.ManagedByBackupAgentId = database.ParseDataRowMember<string>(record[Schema.Host.ManagedByBackupAgentFk.Name]);
			// A NULL operating system reads as Unknown; MapHostValues leaves the column unwritten
			// for Unknown, so such rows read back as Unknown.
			host.HostOperatingSystemType = record[Schema.Host.HostOperatingSystem.Name] == DBNull.Value ? HostOperatingSystemType.Unknown : database.ParseDataRowMember<HostOperatingSystemType>(record[Schema.Host.HostOperatingSystem.Name], true);
			host.RestoreOnly = database.ParseDataRowMember<bool>(record[Schema.Host.RestoreOnly.Name]);
			// Nullable so a NULL column can be told apart from a stored number.
			int? isAzureStackHci = database.ParseDataRowMember<int?>(record[Schema.Host.IsAzureStackHci.Name]);
			// Only a stored 1 gives true; 0, any other number and NULL all give false, so this
			// mapper never leaves the property null.
			host.IsAzureStackHci = isAzureStackHci.HasValue ? isAzureStackHci.Value == 1 : (bool?)false;
			string fleecingStorage = database.ParseDataRowMember<string>(record[Schema.Host.FleecingStorage.Name]);
			// An empty string is normalised to null, so callers see one "no value" form either
			// way.
			host.FleecingStorage = fleecingStorage == string.Empty ? null : fleecingStorage;
			// Read last; callers use it to decide whether to map the row's own credential, and
			// SetManagementServerConnectionDetailsForHost uses it to decide whether to copy
			// cluster connection data.
			host.UseManagementServerConnection = database.ParseDataRowMember<bool>(record[Schema.Host.UseManagementServerConnection.Name]);
		}

		/// <summary>
		/// Resolves the override reference read from the row into the secret held in protected
		/// data. With an empty reference nothing changes; with a reference whose stored value is
		/// empty, host keeps the reference string that Map put there.
		/// </summary>
		private void MapEncryptionKeyOverride(IDataRecord record, HostBase host)
		{
			string virtualPath = database.ParseDataRowMember<string>(record[Schema.Host.EncryptionKeyOverride.Name]);
			IProtectedDatas protectedDataRepository = RepositoryProvider.GetRepository<IProtectedDatas>();

			if (!string.IsNullOrEmpty(virtualPath))
			{
				string encryptionKeyOverride = protectedDataRepository.GetValue(virtualPath).Value;

				if (!string.IsNullOrEmpty(encryptionKeyOverride))
				{
					host.EncryptionKeyOverride = encryptionKeyOverride;
				}
			}
		}

		/// <summary>
		/// Resolves the token reference like MapEncryptionKeyOverride, but when the referenced
		/// value is empty it sets the token to "" so the reference does not remain on the host. An
		/// empty reference leaves the value Map assigned.
		/// </summary>
		private void MapAuthenticationToken(IDataRecord record, HostBase host)
		{
			string virtualPath = database.ParseDataRowMember<string>(record[Schema.Host.AuthenticationToken.Name]);
			IProtectedDatas protectedDataRepository = RepositoryProvider.GetRepository<IProtectedDatas>();

			if (!string.IsNullOrEmpty(virtualPath))
			{
				string authenticationToken = protectedDataRepository.GetValue(virtualPath).Value;

				if (!string.IsNullOrEmpty(authenticationToken))
				{
					host.AuthenticationToken = authenticationToken;
					return;
				}

				host.AuthenticationToken = "";
			}
		}

		/// <summary>
		/// Loads the host's virtual machines by host.ID, so Map must already have run; the record
		/// argument is not read. Each call issues its own repository query, so list reads that use
		/// it cost one extra query per host.
		/// </summary>
		protected void MapVirtualMachines(IDataRecord record, Host host, bool includeRemoved = false)
		{
			IVirtualMachines virtualMachineRepository = RepositoryProvider.GetRepository<IVirtualMachines>();

			host.VirtualMachines = virtualMachineRepository.GetByHostId(host.ID, includeRemoved).ToList();
		}

		/// <summary>
		/// Lighter variant used by GetWithVirtualMachineBasicDetails, loading only basic VM details
		/// by host.ID.
		/// </summary>
		protected void MapVirtualMachinesBasicDetails(IDataRecord record, Host host)
		{
			IVirtualMachines virtualMachineRepository = RepositoryProvider.GetRepository<IVirtualMachines>();

			host.VirtualMachines = virtualMachineRepository.GetBasicDetailsOnlyByHostId(host.ID).ToList();
		}

		/// <summary>
		/// Fetches both pools with two repository calls, true selecting the primary and false the
		/// secondary; includeRemovedHosts is passed through to each.
		/// </summary>
		protected void MapRepositoryPools(IDataRecord record, Host host, bool includeRemovedHosts = false)
		{
			IBackupLocationPools backupLocationPoolRepository = RepositoryProvider.GetRepository<IBackupLocationPools>();

			host.PrimaryRepositoryPool = backupLocationPoolRepository.GetByHostId(host.ID, true, includeRemovedHosts);
			host.SecondaryRepositoryPool = backupLocationPoolRepository.GetByHostId(host.ID, false, includeRemovedHosts);
		}

		/// <summary>
		/// Builds a UserAccountCredential from the joined credential columns. The Password column
		/// holds a protected-data reference; an empty reference leaves the password as the empty
		/// string, otherwise the stored secret is used.
		/// </summary>
		protected void MapUserAccountCredentials(IDataRecord record, HostBase host)
		{
			IProtectedDatas protectedDatasRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
			var password = string.Empty;

			string virtualPath = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);

			if (!string.IsNullOrEmpty(virtualPath))
			{
				password = protectedDatasRepo.GetValue(virtualPath).Value;
			}

			host.Credentials = new UserAccountCredential(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]), database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]), password, HashType.NoHash, 0, true);
		}

		/// <summary>
		/// Same as MapUserAccountCredentials but builds a NetworkCredential and also reads the
		/// Domain column of the joined credential row.
		/// </summary>
		protected void MapNetworkCredential(IDataRecord record, HostBase host)
		{
			IProtectedDatas protectedDatasRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
			var password = string.Empty;

			string virtualPath = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);

			if (!string.IsNullOrEmpty(virtualPath))
			{
				password = protectedDatasRepo.GetValue(virtualPath).Value;
			}

			host.Credentials = new NetworkCredential(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]), database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]), password, database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
		}

		/// <summary>
		/// Returns the operating system type of one host without looking at its Removed flag. No
		/// matching row and a NULL column both yield Unknown.
		/// </summary>
		public HostOperatingSystemType GetHostOperatingSystemType(string hostId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.HostOperatingSystem.FullName);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("GetHostOperatingSystemType");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					// The loop returns on its first pass, so only the first row is ever read.
					while (reader.Read())
					{
						return reader[Schema.Host.HostOperatingSystem.Name] == DBNull.Value ? HostOperatingSystemType.Unknown : database.ParseDataRowMember<HostOperatingSystemType>(reader[Schema.Host.HostOperatingSystem.Name], true);
					}
				}
			}

			return HostOperatingSystemType.Unknown;
		}

		/// <summary>
		/// Lists the distinct operating system types stored across all hosts, removed ones
		/// included. NULL rows are skipped, so a table where no host has a known type returns an
		/// empty list.
		/// </summary>
		public List<HostOperatingSystemType> GetHostOperatingSystemType()
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.HostOperatingSystem.FullName);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Distinct = true;

			string query = queryBuilder.BuildQuery("GetHostOperatingSystemType");
			var hostTypes = new List<HostOperatingSystemType>();
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						if (reader[Schema.Host.HostOperatingSystem.Name] != DBNull.Value)
						{
							hostTypes.Add(database.ParseDataRowMember<HostOperatingSystemType>(reader[Schema.Host.HostOperatingSystem.Name], true));
						}
					}
				}
			}

			return hostTypes;
		}

		/// <summary>
		/// Loads one host with plain fields, token and credential, but without virtual machines,
		/// pools or the override secret, so EncryptionKeyOverride stays the stored reference.
		/// Returns null when no row passes the filters.
		/// </summary>
		public Host GetHostDetailsOnly(string hostId, bool includeRemoved = false)
		{
			Host host = new Host();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			// The left join keeps hosts that have no credential; their credential columns are then
			// NULL and the type check below skips credential mapping.
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			if (!includeRemoved)
			{
				// Together with the next line this keeps rows whose Removed is NULL or anything
				// other than 1: NULL and 0 pass, 1 is filtered out. The same pair recurs in every
				// method that offers includeRemoved.
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetHostDetailsOnly");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// Each row read overwrites the same Host object, so if several rows came
						// back the last one would win.
						this.Map(reader, host);
						this.MapAuthenticationToken(reader, host);

						// The row's own credential is mapped only when a credential row was joined
						// and the host does not use the management server connection; flagged
						// hosts get their connection credentials from the cluster instead. Types
						// other than the two handled below are parsed but left unmapped.
						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}
					}
				}
			}

			// Map sets ID from every row it reads, so an empty ID after the loop means no row
			// matched.
			if (string.IsNullOrEmpty(host.ID))
			{
				host = null;
			}

			// Reached with a null host when nothing matched; the called method returns at once on
			// null.
			this.SetManagementServerConnectionDetailsForHost(host);
			return host;
		}

		/// <summary>
		/// Returns the distinct cluster IDs of the given hosts, removed ones included; a host with
		/// no cluster adds a null entry to the set.
		/// </summary>
		public IEnumerable<string> GetHostClusterIds(List<string> hostIds)
		{
			HashSet<string> hostClusterIds = new HashSet<string>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			// The IN list is built by hand: each ID is wrapped in single quotes with inner quotes
			// doubled, so ["a", "o'b"] gives 'a','o''b', and a null ID becomes ''. Every IN filter
			// in this class uses the same pattern.
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(s => "'" + s?.Replace("'", "''") + "'")));

			string query = queryBuilder.BuildQuery("GetHostClusterIds");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						hostClusterIds.Add(database.ParseDataRowMember<string>(reader[Schema.Host.ClusterFk.Name]));
					}
				}
			}

			return hostClusterIds;
		}

		/// <summary>
		/// Loads the hosts of the given clusters with plain fields, token and credential, then
		/// groups them by ClusterId. Clusters with no matching hosts do not appear as keys.
		/// </summary>
		public Dictionary<string, List<HostBase>> GetHostDetailsGroupedByCluster(IEnumerable<string> cluserIds, bool includeRemoved = false)
		{
			Dictionary<string, List<HostBase>> dict = new Dictionary<string, List<HostBase>>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			// Only rows whose ClusterFk is in the list can match, so every grouped host has a
			// non-null ClusterId to key on.
			queryBuilder.AddWhere(Schema.Host.ClusterFk.Name, Comparison.In, string.Join(",", cluserIds.Select(s => "'" + s?.Replace("'", "''") + "'")));

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetHostDetailsGroupedByCluster");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						// Runs before grouping so each grouped host already carries its connection
						// details; it throws for a host that uses the management server connection
						// but has no cluster.
						this.SetManagementServerConnectionDetailsForHost(host);

						// The first host of a cluster creates its list with capacity 1, and later
						// hosts of the same cluster append to it.
						if (!dict.ContainsKey(host.ClusterId))
						{
							dict.Add(host.ClusterId, new List<HostBase>(1));
						}

						dict[host.ClusterId].Add(host);
					}
				}
			}

			return dict;
		}

		/// <summary>
		/// List form of GetHostDetailsOnly: one Host per matching row in reader order, not
		/// necessarily the input order. IDs that match nothing, or only removed rows when
		/// includeRemoved is false, are left out.
		/// </summary>
		public List<Host> GetHostDetailsOnly(List<string> hostIds, bool includeRemoved = false)
		{
			var hosts = new List<Host>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()));

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetHostDetailsOnly");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Groups every host across all clusters, like the cluster-filtered overload. A row with a
		/// null ClusterFk would make the dictionary key null, which Dictionary rejects with
		/// ArgumentNullException.
		/// </summary>
		public Dictionary<string, List<HostBase>> GetHostDetailsGroupedByCluster(bool includeRemoved = false)
		{
			Dictionary<string, List<HostBase>> dict = new Dictionary<string, List<HostBase>>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetHostDetailsGroupedByCluster");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						if (!dict.ContainsKey(host.ClusterId))
						{
							dict.Add(host.ClusterId, new List<HostBase>(1));
						}

						dict[host.ClusterId].Add(host);
					}
				}
			}

			return dict;
		}

		/// <summary>
		/// Reads the managing agent ID of one host, removed hosts included. A NULL column comes
		/// back as DBNull, whose ToString is the empty string; if no row matches, ExecuteScalar
		/// returns null and the ToString call throws NullReferenceException.
		/// </summary>
		public string GetHostManagedById(string hostId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.ManagedByBackupAgentFk.Name);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("GetHostManagedById");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				var backupAgentId = command.ExecuteScalar().ToString();
				return backupAgentId;
			}
		}

		/// <summary>
		/// Full load of one host: plain fields, virtual machines, both pools, both secrets and the
		/// credential. Returns null when nothing matches.
		/// </summary>
		public Host Get(string hostId, bool includeRemoved = false)
		{
			Host host = new Host();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("Get");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						this.Map(reader, host);
						// includeRemoved goes to the VM lookup, while the pool lookup on the next
						// line uses its default false flag.
						this.MapVirtualMachines(reader, host, includeRemoved);
						this.MapRepositoryPools(reader, host);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}
					}
				}
			}

			if (string.IsNullOrEmpty(host.ID))
			{
				host = null;
			}

			this.SetManagementServerConnectionDetailsForHost(host);
			return host;
		}

		/// <summary>
		/// Single-host base load with both secrets and the credential but no VMs or pools. Delete
		/// and the secret setters use it to find the host and read its resolved secrets.
		/// </summary>
		public HostBase GetBase(string hostId, bool includeRemoved = false)
		{
			var host = new HostBase();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetBase");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						this.Map(reader, host);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}
					}
				}
			}

			if (string.IsNullOrEmpty(host.ID))
			{
				// Returns before SetManagementServerConnectionDetailsForHost, so that call only
				// runs for a found host.
				return null;
			}

			this.SetManagementServerConnectionDetailsForHost(host);
			return host;
		}

		/// <summary>
		/// Loads all hosts as HostBase with both secrets and credentials. Unlike most list reads
		/// here, includeRestoreHost defaults to true, so restore-only hosts are returned unless the
		/// caller opts out.
		/// </summary>
		public List<HostBase> GetBase(bool includeRemoved = false, bool includeRestoreHost = true)
		{
			var hosts = new List<HostBase>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);

			if (!includeRestoreHost)
			{
				// Keeps rows whose RestoreOnly is false or NULL, so a host is excluded only when
				// the flag is set.
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetBase");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Same as the parameterless overload but narrowed to the given IDs; a null hostIds adds no
		/// ID filter and returns every host that passes the other filters.
		/// </summary>
		public List<HostBase> GetBase(IEnumerable<string> hostIds, bool includeRemoved = false, bool includeRestoreHost = true)
		{
			var hosts = new List<HostBase>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (hostIds != null)
			{
				queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()));
			}

			string query = queryBuilder.BuildQuery("GetBase");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])) && !host.UseManagementServerConnection)
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Lists hosts with only basic VM details. There is no credential join, so neither
		/// credentials nor secrets are mapped, and the token and override fields keep their stored
		/// references.
		/// </summary>
		public IEnumerable<Host> GetWithVirtualMachineBasicDetails(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
		{
			var hosts = new List<Host>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			// Unknown acts as "any type"; a real type is compared as its int value, matching how
			// MapHostValues stores it.
			if (hostType != HostType.Unknown)
			{
				queryBuilder.AddWhere(Schema.Host.HostType.Name, Comparison.Equals, (int)hostType);
			}

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			// Sorted by cluster first and host name second, so hosts of one cluster come out
			// together.
			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("GetWithVirtualMachineBasicDetails");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						this.MapVirtualMachinesBasicDetails(reader, host);
						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Full list load with VMs and pools for each host. Unlike the single-host Get, the
		/// credential here is mapped without checking UseManagementServerConnection, so flagged
		/// hosts get both the joined credential and the cluster connection details.
		/// </summary>
		public IEnumerable<Host> Get(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
		{
			var hosts = new List<Host>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			if (hostType != HostType.Unknown)
			{
				queryBuilder.AddWhere(Schema.Host.HostType.Name, Comparison.Equals, (int)hostType);
			}

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("Get");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						this.MapVirtualMachines(reader, host, includeRemoved);
						// The removed filter is passed to both related lookups here, not only to
						// the VM lookup.
						this.MapRepositoryPools(reader, host, includeRemoved);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Same list as Get but without VMs and pools, saving two repository queries per host.
		/// </summary>
		public IEnumerable<Host> GetHostOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
		{
			var hosts = new List<Host>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			if (hostType != HostType.Unknown)
			{
				queryBuilder.AddWhere(Schema.Host.HostType.Name, Comparison.Equals, (int)hostType);
			}

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("GetHostOnly");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Returns the first host with the given name in cluster-then-name order, or null. VMs and
		/// pools load only when requested; secrets and the credential are always resolved.
		/// </summary>
		public Host GetByHostName(string hostname, bool includeRemoved = false, bool includeRestoreHost = false, bool getVirtualMachines = false, bool getPools = false)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostName, Comparison.Equals, hostname, LogicOperator.And);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("GetByHostName");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						if (getVirtualMachines)
						{
							this.MapVirtualMachines(reader, host, includeRemoved);
						}
						if (getPools)
						{
							this.MapRepositoryPools(reader, host, includeRemoved);
						}
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						// Returning inside the loop stops after the first row, so any later rows
						// with the same name are ignored.
						return host;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Returns which of the given names exist among non-removed hosts; the Removed filter is
		/// always applied, with no option to include removed rows. Names that match nothing are
		/// absent from the set.
		/// </summary>
		public HashSet<string> GetFoundHostNamesByHostName(List<string> hostnames)
		{
			HashSet<string> hostIds = new HashSet<string>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.HostName.FullName);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.HostName, Comparison.In, string.Join(",", hostnames.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), LogicOperator.And);

			var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
			whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
			queryBuilder.AddWhere(whereRemoved);

			string query = queryBuilder.BuildQuery("GetFoundHostNamesByHostName");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						hostIds.Add(database.ParseDataRowMember<string>(reader[Schema.Host.HostName.Name]));
					}
				}
			}

			return hostIds;
		}

		/// <summary>
		/// Same as GetByHostName but matching on HostAddress; returns the first match in
		/// cluster-then-name order, or null.
		/// </summary>
		public Host GetByHostAddress(string hostAddress, bool includeRemoved = false, bool includeRestoreHost = false, bool getVirtualMachines = false, bool getPools = false)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostAddress, Comparison.Equals, hostAddress, LogicOperator.And);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("GetByHostAddress");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);

						if (getVirtualMachines)
						{
							this.MapVirtualMachines(reader, host, includeRemoved);
						}
						if (getPools)
						{
							this.MapRepositoryPools(reader, host, includeRemoved);
						}

						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						return host;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Lists hosts with plain fields, token and credential, optionally filtered by type, in
		/// cluster-then-name order, without VMs, pools or the override secret.
		/// </summary>
		public IEnumerable<HostBase> GetHostDetailsOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
		{
			var hosts = new List<HostBase>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			if (hostType != HostType.Unknown)
			{
				queryBuilder.AddWhere(Schema.Host.HostType.Name, Comparison.Equals, (int)hostType);
			}

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("GetHostDetailsOnly");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Returns only host IDs, with the same type, removed and restore-only filters as the other
		/// list reads but no join.
		/// </summary>
		public IEnumerable<string> GetHostIdsOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
		{
			var hosts = new List<string>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.HostId.Name);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			if (hostType != HostType.Unknown)
			{
				queryBuilder.AddWhere(Schema.Host.HostType.Name, Comparison.Equals, (int)hostType);
			}

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			string query = queryBuilder.BuildQuery("GetHostIdsOnly");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						hosts.Add(database.ParseDataRowMember<string>(reader[Schema.Host.HostId.Name]));
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Full loads, VMs and pools included, for hosts whose name is in the list.
		/// </summary>
		public IEnumerable<Host> GetByNames(List<string> hostNames, bool includeRemoved = false, bool includeRestoreHost = false)
		{
			var hosts = new List<Host>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostName, Comparison.In, string.Join(",", hostNames.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), LogicOperator.And);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("GetByNames");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						this.MapVirtualMachines(reader, host, includeRemoved);
						this.MapRepositoryPools(reader, host, includeRemoved);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Base loads for the named hosts: secrets and credentials but no VMs or pools.
		/// </summary>
		public IEnumerable<HostBase> GetBaseByNames(List<string> hostNames, bool includeRemoved = false, bool includeRestoreHost = false)
		{
			var hosts = new List<HostBase>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.HostName, Comparison.In, string.Join(",", hostNames.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), LogicOperator.And);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			if (!includeRestoreHost)
			{
				var whereRestore = new WhereClause(Schema.Host.RestoreOnly.Name, Comparison.Equals, false);
				whereRestore.AddClause(LogicOperator.Or, Schema.Host.RestoreOnly.Name, Comparison.Equals, null);

				queryBuilder.AddWhere(whereRestore);
			}

			queryBuilder.AddOrderBy(Schema.Host.ClusterFk.Name);
			queryBuilder.AddOrderBy(Schema.Host.HostName.Name);

			string query = queryBuilder.BuildQuery("GetBaseByNames");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									{
										this.MapUserAccountCredentials(reader, host);
										break;
									}

								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Returns hosts that use the pool as either primary or secondary, fully loaded with VMs
		/// and pools.
		/// </summary>
		public IEnumerable<Host> GetByBackupLocationPoolId(string backupLocationPoolId, bool includeRemoved = false)
		{
			var hosts = new List<Host>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			// The Or passed on this condition links it to the secondary-pool condition on the next
			// line, so either foreign key may match.
			queryBuilder.AddWhere(Schema.Host.PrimaryBackupLocationPoolFk.Name, Comparison.Equals, backupLocationPoolId, default(ComparisonMode), LogicOperator.Or);
			queryBuilder.AddWhere(Schema.Host.SecondaryBackupLocationPoolFk.Name, Comparison.Equals, backupLocationPoolId);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetByBackupLocationPoolId");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						this.MapVirtualMachines(reader, host, includeRemoved);
						this.MapRepositoryPools(reader, host, includeRemoved);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Base-level hosts of one cluster with token and credential, without the override secret,
		/// VMs or pools.
		/// </summary>
		public IEnumerable<HostBase> GetHostDetailsOnlyByClusterId(string clusterId, bool includeRemoved = false)
		{
			var hosts = new List<HostBase>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.ClusterFk.Name, Comparison.Equals, clusterId);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetHostDetailsOnlyByClusterId");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Fully loaded hosts of one cluster, VMs and pools included.
		/// </summary>
		public IEnumerable<Host> GetByClusterId(string clusterId, bool includeRemoved = false)
		{
			var hosts = new List<Host>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.ClusterFk.Name, Comparison.Equals, clusterId);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetByClusterId");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new Host();
						this.Map(reader, host);
						this.MapVirtualMachines(reader, host, includeRemoved);
						this.MapRepositoryPools(reader, host, includeRemoved);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						this.SetManagementServerConnectionDetailsForHost(host);

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Returns only the IDs of one cluster's hosts.
		/// </summary>
		public IEnumerable<string> GetHostIdsByClusterId(string clusterId, bool includeRemoved = false)
		{
			var hostIds = new List<string>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.HostId.Name);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.ClusterFk.Name, Comparison.Equals, clusterId);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetHostIdsByClusterId");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						hostIds.Add(database.ParseDataRowMember<string>(reader[Schema.Host.HostId.Name]));
					}
				}
			}

			return hostIds;
		}

		/// <summary>
		/// Fills ManagementServerConnectionDetails from the host's cluster when the host is flagged
		/// to use the management server connection. Hosts without the flag get a fresh empty
		/// details object, and a null host is ignored so single-host readers can call this
		/// unconditionally.
		/// </summary>
		public void SetManagementServerConnectionDetailsForHost(HostBase host)
		{
			if (host == null)
			{
				return;
			}

			if (!host.UseManagementServerConnection)
			{
				host.ManagementServerConnectionDetails = new HostConnectionDetails();
				return;
			}

			// A flagged host must belong to a cluster; otherwise this throws with the host ID
			// appended to its message code.
			if (string.IsNullOrEmpty(host.ClusterId))
				throw new Exception("ALTERR_VMW_STUB_Cluster" + host.ID);

			var clustersRepo = RepositoryProvider.GetRepository<IClusters>();
			var mgmtHost = clustersRepo.Get(host.ClusterId);

			// A cluster ID that the cluster repository cannot resolve is also an error.
			if (mgmtHost == null)
				throw new Exception("ALTERR_VMW_STUB_Null");

			// Writes into the existing details object rather than replacing it, copying
			// credentials, address, ports and SSO settings from the cluster record.
			host.ManagementServerConnectionDetails.Credentials = mgmtHost.Credentials;
			host.ManagementServerConnectionDetails.HostAddress = mgmtHost.ClusterAddress;
			host.ManagementServerConnectionDetails.HostPorts = mgmtHost.ClusterPorts;
			host.ManagementServerConnectionDetails.SsoAddress = mgmtHost.SsoAddress;
			host.ManagementServerConnectionDetails.SsoCertificatePath = mgmtHost.SsoCertificatePath;
			host.ManagementServerConnectionDetails.SsoCertificatePrivateKeyPassword = mgmtHost.SsoCertificatePrivateKeyPassword;
			host.ManagementServerConnectionDetails.SsoUseDefaultCertificate = mgmtHost.SsoUseDefaultCertificate;
		}

		/// <summary>
		/// Inserts one host. For the two host types handled below, a credential record is created
		/// first when a username is present, and its ID goes into CredentialsId so the insert
		/// writes the foreign key. The token is stored only after the insert because
		/// SetAuthenticationToken reads the new row back.
		/// </summary>
		private HostDei Create(HostDei host)
		{
			bool executed;

			if (host.HostType == HostType.Proxmox)
			{
				Context.Tracer.Debug("HostType is Proxmox", this, "Create");
				string userCredentialId = string.Empty;
				UserAccountCredential userCredentials = null;
				// With no username no credential record is made and CredentialsId stays as
				// supplied.
				if (!string.IsNullOrEmpty(host.Username))
				{
					userCredentialId = Guid.NewGuid().ToString();
					// Without a domain the credential is a plain user account; with one it is a
					// NetworkCredential, cast so both arms of the conditional share one type.
					userCredentials = string.IsNullOrEmpty(host.Domain) ? new UserAccountCredential(userCredentialId, host.Username, host.Password, HashType.NoHash, 0, true) : new NetworkCredential(userCredentialId, host.Username, host.Password, host.Domain) as UserAccountCredential;
				}

				if (!string.IsNullOrEmpty(userCredentialId))
				{
					RepositoryProvider.GetRepository<ICredentials>().Create(userCredentials);
					host.CredentialsId = userCredentialId;
				}

				// When no fleecing storage was given for this type, "local-lvm" is stored instead.
				if (string.IsNullOrEmpty(host.FleecingStorage))
					host.FleecingStorage = "local-lvm";
			}

			if (host.HostType == HostType.VmWare)
			{
				Context.Tracer.Debug("HostType is VMware", this, "Create");
				string userCredentialId = string.Empty;
				UserAccountCredential userCredentials = null;
				if (!string.IsNullOrEmpty(host.Username))
				{
					userCredentialId = Guid.NewGuid().ToString();
					userCredentials = string.IsNullOrEmpty(host.Domain) ? new UserAccountCredential(userCredentialId, host.Username, host.Password, HashType.NoHash, 0, true) : new NetworkCredential(userCredentialId, host.Username, host.Password, host.Domain) as UserAccountCredential;
				}

				if (!string.IsNullOrEmpty(userCredentialId))
				{
					RepositoryProvider.GetRepository<ICredentials>().Create(userCredentials);
					host.CredentialsId = userCredentialId;
				}
			}

			// Keeps a caller-supplied ID and generates a GUID only when it is empty, so callers
			// can pre-assign IDs.
			host.Id = string.IsNullOrEmpty(host.Id) ? Guid.NewGuid().ToString() : host.Id;

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Insert;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			// MapHostValues has no token, override or license columns, so those start empty after
			// the insert and are set through their own methods.
			queryBuilder.Inserts = MapHostValues(host);

			string query = queryBuilder.BuildQuery("Create");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				// executed reflects whether the affected-row count parses as an integer; a
				// database error surfaces as an exception from ExecuteNonQuery instead.
				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (executed)
			{
				Context.Tracer.Debug($"Host ID: {host.Id} has been created", this, "Create");

				if (!string.IsNullOrEmpty(host.AuthenticationToken))
				{
					// Creates the protected-data record and writes its reference into the host
					// row, which is why the insert has to come first.
					SetAuthenticationToken(host.Id, host.AuthenticationToken);
					Context.Tracer.Debug("Authentication Token has been set", this, "Create");
				}

				return host;
			}
			else
			{
				Context.Tracer.Debug($"Host ID: {host.Id} could not be created - Command Failed", this, "Create");
				throw new Exception("ALTERR_CONFIGREPOS_043");
			}
		}

		/// <summary>
		/// Creates a batch of hosts, first settling their clusters. Clustered hosts must share one
		/// type and either join the cluster already set on them or a new one created from
		/// hostClusterDei; standalone hosts each get a new cluster of their own. Each host is then
		/// inserted in order.
		/// </summary>
		public IEnumerable<HostDei> Create(IEnumerable<HostDei> hosts, bool isStandAlone, bool isNewCluster, HostClusterDei hostClusterDei = null)
		{
			// Materialised once so the ClusterId assignments below land on the same objects that
			// are later inserted; a lazily built sequence could produce fresh objects on each
			// pass.
			IList<HostDei> list = hosts as IList<HostDei> ?? hosts.ToList();

			if (!isStandAlone)
			{
				Context.Tracer.Debug("This is not a standalone host", this, "Create");

				// An empty batch makes First throw InvalidOperationException on this path.
				var firstHost = list.First();

				// All hosts need to be of the same type
				if (list.Any(host => host.HostType != firstHost.HostType))
				{
					Context.Tracer.Debug("Not all hosts are of the same type. All hosts in a cluster must be of the same type", this, "Create");
					throw new Exception("ALTERR_CONFIGREPOS_044");
				}

				// When isNewCluster is false the hosts keep whatever ClusterId they arrived with.
				if (isNewCluster)
				{
					Context.Tracer.Debug("This is a new cluster", this, "Create");

					var newClusterId = RepositoryProvider.GetRepository<IClusters>().Create(hostClusterDei);

					foreach (var host in list)
					{
						host.ClusterId = newClusterId;
					}
				}
			}
			else
			{
				Context.Tracer.Debug("These are standalone hosts. Create cluster for every host", this, "Create");

				foreach (var host in list)
				{
					// One cluster record of type StandaloneHost per host, so every host still ends
					// up with a ClusterId.
					var hostCluster = new HostClusterDei()
					{
						ClusterType = ClusterType.StandaloneHost
					};

					// Create the 'cluster' for the host
					string clusterId = RepositoryProvider.GetRepository<IClusters>().Create(hostCluster);

					host.ClusterId = clusterId;
				}
			}

			// ToList forces every insert to run before returning; a failure stops the batch with
			// earlier hosts and clusters already written.
			return list.Select(Create).ToList();
		}

		/// <summary>
		/// Moves every host row from one license ID to another, matching the old ID
		/// case-insensitively. Returns true when at least one row changed.
		/// </summary>
		public bool UpdateLicenseKeyIdByLicenseKey(string oldLicenseKeyId, string licenseKeyId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.LicenseKeyFk.Name, Comparison.Equals, oldLicenseKeyId, ComparisonMode.OrdinalIgnoreCase);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.LicenseKeyFk.Name, licenseKeyId }
			};

			string query = queryBuilder.BuildQuery("UpdateLicenseKeyIdByLicenseKey");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Rewrites all mapped columns of an existing host. For the two host types handled first,
		/// and only when the host does not use the management server connection, its credential is
		/// created or updated from Username, Password and Domain. The token is then stored through
		/// protected data if one was supplied.
		/// </summary>
		public void Update(HostDei host)
		{
			bool executed;

			if (host.HostType == HostType.VmWare || host.HostType == HostType.Proxmox)
			{
				if (!host.UseManagementServerConnection)
				{
					var credentials = string.IsNullOrEmpty(host.Domain) ? new UserAccountCredential(host.CredentialsId, host.Username, host.Password, HashType.NoHash, 0, true) : new NetworkCredential(host.CredentialsId, host.Username, host.Password, host.Domain) as Credential;

					var credRepo = RepositoryProvider.GetRepository<ICredentials>();

					// A host without a credential ID gets a new credential record with a fresh
					// GUID, linked before the row update so that update writes the new foreign
					// key.
					if (string.IsNullOrEmpty(host.CredentialsId))
					{
						Context.Tracer.Debug("This host was automatically created by the Agent and hence did not have any credentials. We need to create them in this case", this, "Update");
						credentials.ID = Guid.NewGuid().ToString();
						credRepo.Create(credentials);
						host.CredentialsId = credentials.ID;
					}
					else if (!string.IsNullOrEmpty(credentials.ID))
					{
						// Otherwise the existing credential record is overwritten with the
						// supplied username, password and domain.
						credRepo.Update(credentials);
					}
				}
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			// The whole column set is written, so fields left at their defaults on host overwrite
			// stored values; the token, override and license columns are not in the set and keep
			// their values, and the OS column is written only when known.
			queryBuilder.Updates = MapHostValues(host);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, host.Id);

			string query = queryBuilder.BuildQuery("Update");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (executed)
			{
				Context.Tracer.Debug($"Host ID: {host.Id} has been updated", this, "Update");

				if (!string.IsNullOrEmpty(host.AuthenticationToken))
				{
					Context.Tracer.Debug("Authentication Token has been set", this, "Update");
					SetAuthenticationToken(host.Id, host.AuthenticationToken);
				}
			}
			else
			{
				Context.Tracer.Debug($"Host ID: {host.Id} could not be updated - Command Failed", this, "Update");
				throw new Exception("ALTERR_CONFIGREPOS_045");
			}
		}

		/// <summary>
		/// Updates one host at a time; an exception stops the loop, and hosts already processed are
		/// not revisited.
		/// </summary>
		public void Update(IEnumerable<HostDei> hosts)
		{
			foreach (var host in hosts)
			{
				Update(host);
			}
		}

		/// <summary>
		/// Writes an arbitrary set of column values to one host row, keyed by column name. Returns
		/// true when a row changed.
		/// </summary>
		public bool Update(string hostId, Dictionary<string, object> fields)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = fields;
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("Update");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Removes a host and what hangs off it, including hosts already marked removed. With
		/// deleteCredentials it also removes the credential record and the override secret; the
		/// token secret is removed either way. The host row goes first, then its VMs, then its
		/// sandbox restore assignments.
		/// </summary>
		public void Delete(string hostId, bool deleteCredentials = true)
		{
			if (string.IsNullOrEmpty(hostId))
			{
				throw new ArgumentNullException("hostId");
			}

			// Loaded with removed hosts included so a soft-removed host can still be deleted.
			HostBase host = GetBase(hostId, true);

			if (host is null)
			{
				Context.Tracer.Debug("Cannot delete a NULL host", this, "Delete");
				throw new Exception("ALTERR_CONFIGREPOS_046|^|" + hostId);
			}

			if (deleteCredentials)
			{
				// GetBase maps a credential only for hosts that do not use the management server
				// connection, so for flagged hosts Credentials is not filled from the joined row
				// and this branch does not delete that record.
				if (host.Credentials != null)
				{
					RepositoryProvider.GetRepository<ICredentials>().Delete(host.Credentials.ID);
				}

				// Reads the raw reference column, which has to happen before the row is deleted
				// below.
				string encryptionKeyOverrideProtected = GetEncryptionKeyOverrideProtected(hostId);

				if (!string.IsNullOrEmpty(encryptionKeyOverrideProtected))
				{
					Context.Tracer.Debug($"Host ID: {hostId} contains the encryption key override: {encryptionKeyOverrideProtected} which must be deleted from ProtectedData", this, "Delete");
					RepositoryProvider.GetRepository<IProtectedDatas>().Delete(encryptionKeyOverrideProtected);
				}
			}

			// Also read before the delete, while the row still exists.
			string authenticationTokenProtected = GetAuthenticationTokenProtected(hostId);

			if (!string.IsNullOrEmpty(authenticationTokenProtected))
			{
				Context.Tracer.Debug($"Host ID: {hostId} contains the authentication token: {authenticationTokenProtected} which must be deleted from ProtectedData", this, "Delete");
				RepositoryProvider.GetRepository<IProtectedDatas>().Delete(authenticationTokenProtected);
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Delete;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, host.ID);

			string query = queryBuilder.BuildQuery("Delete");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				command.ExecuteNonQuery();
				Context.Tracer.Debug($"Executed DELETE statement: {query}", this, "Delete");

				// Dependent VMs and sandbox settings are handled only after the delete statement
				// has run.
				RepositoryProvider.GetRepository<IVirtualMachines>().DeleteByHostId(hostId);
				Context.Tracer.Debug($"Virtual Machines of Host ID: {hostId} have been deleted", this, "Delete");

				RepositoryProvider.GetRepository<ISandboxRestoreSettings>().UnassignHost(hostId);
				Context.Tracer.Debug($"Sandbox Restore Settings of Host ID: {hostId} have been unassigned", this, "Delete");
			}

			Context.Tracer.Debug($"Host ID: {hostId} has been deleted", this, "Delete");
		}

		/// <summary>
		/// Deletes host by host; the first failure stops the loop with earlier hosts already
		/// deleted.
		/// </summary>
		public void Delete(IEnumerable<string> hostIds, bool deleteCredentials = true)
		{
			foreach (string hostId in hostIds)
			{
				Delete(hostId, deleteCredentials);
			}
		}

		/// <summary>
		/// Sets which backup agent manages the host; both IDs must be non-empty. An ID that matches
		/// no row still counts as executed, since only the parse of the row count is checked.
		/// </summary>
		public void SetManagedByBackupAgentId(string hostId, string backupAgentId)
		{
			if (string.IsNullOrEmpty(hostId))
			{
				throw new ArgumentNullException(hostId);
			}

			if (string.IsNullOrEmpty(backupAgentId))
			{
				throw new ArgumentNullException(backupAgentId);
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.ManagedByBackupAgentFk.Name, backupAgentId}
			};
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetManagedByBackupAgentId");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug("Managed By Backup Agent ID for Host ID: " + hostId + " could not be set - Command Failed", this, "SetManagedByBackupAgentId");
				throw new Exception("ALTERR_CONFIGREPOS_097|^|" + hostId);
			}

			Context.Tracer.Debug("Managed By Backup Agent ID for Host ID: " + hostId + " has been set", this, "SetManagedByBackupAgentId");
		}

		/// <summary>
		/// Sets the primary concurrency limit of one host; a non-empty host ID is required, and the
		/// value is not range-checked.
		/// </summary>
		public void SetMaxConcurrency(string hostId, int maxConcurrency)
		{
			if (string.IsNullOrEmpty(hostId))
			{
				throw new ArgumentNullException(hostId);
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.MaxConcurrency.Name, maxConcurrency}
			};
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetMaxConcurrency");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"Primary Concurrency for Host ID: {hostId} could not be set - Command Failed", this, "SetMaxConcurrency");
				throw new Exception("ALTERR_CONFIGREPOS_097|^|" + hostId);
			}

			Context.Tracer.Debug($"Primary Concurrency for Host ID: {hostId} has been set", this, "SetMaxConcurrency");
		}

		/// <summary>
		/// Sets the offsite concurrency limit; unlike SetMaxConcurrency, the host ID is not checked
		/// first.
		/// </summary>
		public void SetMaxOffsiteConcurrency(string hostId, int maxConcurrency)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.MaxOffsiteConcurrency.Name, maxConcurrency}
			};
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetMaxOffsiteConcurrency");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"Offsite Concurrency for Host ID: {hostId} could not be set - Command Failed", this, "SetMaxOffsiteConcurrency");
				throw new Exception("ALTERR_CONFIGREPOS_097|^|" + hostId);
			}

			Context.Tracer.Debug($"Offsite Concurrency for Host ID: {hostId} has been set", this, "SetMaxOffsiteConcurrency");
		}

		/// <summary>
		/// Stores the override secret in protected data. Without an existing override, a new record
		/// with a GUID ID is created and its ID is written to the host row; otherwise the record
		/// named by the row is updated in place and the row is left alone. GetBase returns null for
		/// a removed or missing host, and reading its override then throws NullReferenceException.
		/// </summary>
		public void SetEncryptionKeyOverride(string hostId, string encryptionKeyOverride)
		{
			if (string.IsNullOrEmpty(encryptionKeyOverride))
			{
				throw new ArgumentNullException("encryptionKeyOverride");
			}

			bool identify = false;
			HostBase host = GetBase(hostId, false);
			var encryptionKeyOverrideProtected = new ProtectedData();
			var protectedDatasRepository = RepositoryProvider.GetRepository<IProtectedDatas>();

			// GetBase has already resolved the reference, so this tests the resolved value, or the
			// reference itself if its stored secret was empty.
			if (string.IsNullOrEmpty(host.EncryptionKeyOverride))
			{
				Context.Tracer.Debug($"Encryption Key Override must be created for Host ID: {hostId}", this, "SetEncryptionKeyOverride");

				encryptionKeyOverrideProtected.ID = Guid.NewGuid().ToString();
				encryptionKeyOverrideProtected.Value = encryptionKeyOverride;
				protectedDatasRepository.Create(encryptionKeyOverrideProtected);
			}
			else
			{
				Context.Tracer.Debug($"Encryption Key Override must be updated for Host ID: {hostId}", this, "SetEncryptionKeyOverride");

				// Marks the update path so the host row is not rewritten; the reference stays the
				// same.
				identify = true;
				encryptionKeyOverrideProtected.ID = GetEncryptionKeyOverrideProtected(hostId);
				encryptionKeyOverrideProtected.Value = encryptionKeyOverride;
				protectedDatasRepository.Update(encryptionKeyOverrideProtected);
			}

			// Only the create path needs to link the new record's ID into the host row.
			if (!identify)
			{
				IQueryBuilder queryBuilder = database.GetQueryBuilder();
				queryBuilder.QueryType = QueryType.Update;
				queryBuilder.SelectFromTable(Schema.Host.TableName);
				queryBuilder.Updates = MapEncryptionKeyOverrideValues(encryptionKeyOverrideProtected.ID);
				queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

				string query = queryBuilder.BuildQuery("SetEncryptionKeyOverride");
				bool executed;

				using (IDbCommand command = Context.CreateCommand())
				{
					command.CommandText = query;

					executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
				}

				if (!executed)
				{
					Context.Tracer.Debug($"Encryption Key Override for Host ID: {hostId} could not be created - Command Failed", this, "SetEncryptionKeyOverride");
					throw new Exception("ALTERR_CONFIGREPOS_047|^|" + hostId);
				}

				Context.Tracer.Debug($"Encryption Key Override for Host ID: {hostId} has been created", this, "SetEncryptionKeyOverride");
			}
		}

		/// <summary>
		/// Stores the version text of one host; empty or null versions are rejected.
		/// </summary>
		public void SetVersion(string hostId, string version)
		{
			if (string.IsNullOrEmpty(version))
			{
				throw new ArgumentNullException("version");
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.Version.Name, version}
			};
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetVersion");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"Version for Host ID: {hostId} could not be set - Command Failed", this, "SetVersion");
				throw new Exception("ALTERR_CONFIGREPOS_097|^|" + hostId);
			}

			Context.Tracer.Debug($"Version for Host ID: {hostId} has been set", this, "SetVersion");
		}

		/// <summary>
		/// Stores the external identifier of one host; empty or null values are rejected.
		/// </summary>
		public void SetHostExternalIdentifier(string hostId, string hostExternalIdentifier)
		{
			if (string.IsNullOrEmpty(hostExternalIdentifier))
			{
				throw new ArgumentNullException("hostExternalIdentifier");
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.ExternalIdentifier.Name, hostExternalIdentifier}
			};
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetHostExternalIdentifier");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"HostExternalIdentifier for Host ID: {hostId} could not be set - Command Failed", this, "SetHostExternalIdentifier");
				throw new Exception("ALTERR_CONFIGREPOS_197|^|" + hostId);
			}

			Context.Tracer.Debug($"HostExternalIdentifier for Host ID: {hostId} has been set", this, "SetHostExternalIdentifier");
		}

		/// <summary>
		/// Stores the operating system type. Unlike the other setters, success requires at least
		/// one changed row, so an unknown host ID throws here.
		/// </summary>
		public void SetHostOperatingSystemType(string hostId, HostOperatingSystemType hostOperatingSystemType)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.HostOperatingSystem.Name, hostOperatingSystemType}
			};
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetHostOperatingSystemType");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = command.ExecuteNonQuery() > 0;
			}

			if (!executed)
			{
				Context.Tracer.Debug("HostOperatingSystemType for Host ID: " + hostId + " could not be set - Command Failed", this, "SetHostOperatingSystemType");
				throw new Exception("ALTERR_CONFIGREPOS_198|^|" + hostId);
			}

			Context.Tracer.Debug($"HostOperatingSystemType for Host ID: {hostId} has been set to {hostOperatingSystemType}", this, "SetHostOperatingSystemType");
		}

		/// <summary>
		/// Stores the accessibility status; Map reads it back, with empty values read as Unknown.
		/// </summary>
		public void SetAccessibilityStatus(string hostId, HostAccessibilityStatus status)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = new Dictionary<string, object>()
			{
				{Schema.Host.AccessibilityStatus.Name, status}
			};
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetAccessibilityStatus");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"Accessibility Status for Host ID: {hostId} could not be set - Command Failed", this, "SetAccessibilityStatus");
				throw new Exception("ALTERR_CONFIGREPOS_098|^|" + hostId);
			}

			Context.Tracer.Debug($"Accessibility Status for Host ID: {hostId} has been set", this, "SetAccessibilityStatus");
		}

		/// <summary>
		/// Removes the override secret from protected data and clears the host's reference column
		/// to the empty string, which Map and MapEncryptionKeyOverride then treat as no override.
		/// The host must exist, removed or not.
		/// </summary>
		public void DeleteEncryptionKeyOverride(string hostId)
		{
			if (string.IsNullOrEmpty(hostId))
			{
				throw new ArgumentNullException("hostId");
			}

			if (GetBase(hostId, true) is null)
			{
				Context.Tracer.Debug("Cannot delete an encryption key override for a NULL host", this, "DeleteEncryptionKeyOverride");
				throw new Exception("ALTERR_CONFIGREPOS_048|^|" + hostId);
			}

			// The reference is read from the row before the column is cleared below, so the
			// protected record can still be found.
			RepositoryProvider.GetRepository<IProtectedDatas>().Delete(GetEncryptionKeyOverrideProtected(hostId));

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = MapEncryptionKeyOverrideValues(string.Empty);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("DeleteEncryptionKeyOverride");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"Encryption Key Override for Host ID: {hostId} could not be deleted - Command Failed", this, "DeleteEncryptionKeyOverride");
				throw new Exception("ALTERR_CONFIGREPOS_049|^|" + hostId);
			}

			Context.Tracer.Debug($"Encryption Key Override for Host ID: {hostId} has been deleted", this, "DeleteEncryptionKeyOverride");
		}

		/// <summary>
		/// Same create-or-update scheme as SetEncryptionKeyOverride, applied to the authentication
		/// token. Create and Update call this after their own writes.
		/// </summary>
		public void SetAuthenticationToken(string hostId, string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				throw new ArgumentNullException("token");
			}

			bool identify = false;
			HostBase host = GetBase(hostId, false);
			var authenticationTokenProtected = new ProtectedData();
			IProtectedDatas protectedDatasRepository = RepositoryProvider.GetRepository<IProtectedDatas>();

			// MapAuthenticationToken turns a reference with an empty stored value into "", so such
			// a host also takes the create path and gets a new record and reference.
			if (string.IsNullOrEmpty(host.AuthenticationToken))
			{
				Context.Tracer.Debug($"Authentication Token for Host ID: {hostId} must be created", this, "SetAuthenticationToken");

				authenticationTokenProtected.ID = Guid.NewGuid().ToString();
				authenticationTokenProtected.Value = token;
				protectedDatasRepository.Create(authenticationTokenProtected);
			}
			else
			{
				Context.Tracer.Debug($"Authentication Token for Host ID: {hostId} must be updated", this, "SetAuthenticationToken");

				identify = true;
				authenticationTokenProtected.ID = GetAuthenticationTokenProtected(hostId);
				authenticationTokenProtected.Value = token;
				protectedDatasRepository.Update(authenticationTokenProtected);
			}

			if (!identify)
			{
				IQueryBuilder queryBuilder = database.GetQueryBuilder();
				queryBuilder.QueryType = QueryType.Update;
				queryBuilder.SelectFromTable(Schema.Host.TableName);
				queryBuilder.Updates = MapAuthenticationTokenValues(authenticationTokenProtected.ID);
				queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

				string query = queryBuilder.BuildQuery("SetAuthenticationToken");
				bool executed;

				using (IDbCommand command = Context.CreateCommand())
				{
					command.CommandText = query;

					executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
				}

				if (!executed)
				{
					Context.Tracer.Debug($"Authentication Token for Host ID: {hostId} could not be set - Command Failed", this, "SetAuthenticationToken");
					throw new Exception("ALTERR_CONFIGREPOS_050|^|" + hostId);
				}

				Context.Tracer.Debug($"Authentication Token for Host ID: {hostId} has been set", this, "SetAuthenticationToken");
			}
		}

		/// <summary>
		/// Removes the token secret and clears the reference column to the empty string, after
		/// checking that the host exists.
		/// </summary>
		public void DeleteAuthenticationToken(string hostId)
		{
			if (string.IsNullOrEmpty(hostId))
			{
				throw new ArgumentNullException("hostId");
			}

			if (GetBase(hostId, true) is null)
			{
				Context.Tracer.Debug("Cannot delete an authentication token for a NULL host", this, "DeleteAuthenticationToken");
				throw new Exception("ALTERR_CONFIGREPOS_051|^|" + hostId);
			}

			RepositoryProvider.GetRepository<IProtectedDatas>().Delete(GetAuthenticationTokenProtected(hostId));

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = MapAuthenticationTokenValues(string.Empty);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("DeleteAuthenticationToken");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"Authentication Token for Host ID: {hostId} could not be deleted", this, "DeleteAuthenticationToken");
				throw new Exception("ALTERR_CONFIGREPOS_052|^|" + hostId);
			}

			Context.Tracer.Debug($"Authentication Token for Host ID: {hostId} has been deleted", this, "DeleteAuthenticationToken");
		}

		/// <summary>
		/// Writes the given value into the host's license foreign key column; empty or null values
		/// are rejected.
		/// </summary>
		public void SetLicense(string hostId, string licenseKey)
		{
			if (string.IsNullOrEmpty(licenseKey))
			{
				throw new ArgumentNullException("licenseKey");
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = MapLicenseValues(licenseKey);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("SetLicense");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"License for Host ID: {hostId} could not be set - Command Failed", this, "SetLicense");
				throw new Exception("ALTERR_CONFIGREPOS_053|^|" + hostId);
			}

			Context.Tracer.Debug($"License for Host ID: {hostId} has been set", this, "SetLicense");
		}

		/// <summary>
		/// Clears the license link of one host by writing the empty string, whereas ClearLicense
		/// writes null; LicenseKeyId then reads back as "" and null respectively.
		/// </summary>
		public void DeleteLicense(string hostId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = MapLicenseValues(string.Empty);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("DeleteLicense");
			bool executed;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				executed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
			}

			if (!executed)
			{
				Context.Tracer.Debug($"License for Host ID: {hostId} could not be set - Command Failed", this, "DeleteLicense");
				throw new Exception("ALTERR_CONFIGREPOS_054|^|" + hostId);
			}

			Context.Tracer.Debug($"License for Host ID: {hostId} has been set", this, "DeleteLicense");
		}

		/// <summary>
		/// Detaches a license from every host that has it by setting the foreign key to null;
		/// returns true when at least one host changed.
		/// </summary>
		public bool ClearLicense(string licenseId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.Updates = MapLicenseValues(null);
			queryBuilder.AddWhere(Schema.Host.LicenseKeyFk.Name, Comparison.Equals, licenseId);

			string query = queryBuilder.BuildQuery("ClearLicense");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Lists hosts holding a license, with both secrets and credentials. This reader does not
		/// call SetManagementServerConnectionDetailsForHost and maps the credential without
		/// checking UseManagementServerConnection.
		/// </summary>
		public IEnumerable<HostBase> GetByLicenseKey(string licenseKey, bool includeRemoved = false)
		{
			var hosts = new List<HostBase>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Host.TableName, Schema.Host.CredentialFk.Name);
			queryBuilder.AddWhere(Schema.Host.LicenseKeyFk.Name, Comparison.Equals, licenseKey);

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			string query = queryBuilder.BuildQuery("GetByLicenseKey");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var host = new HostBase();
						this.Map(reader, host);
						this.MapEncryptionKeyOverride(reader, host);
						this.MapAuthenticationToken(reader, host);

						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
									this.MapUserAccountCredentials(reader, host);
									break;
								case CredentialTypes.Network:
									this.MapNetworkCredential(reader, host);
									break;
							}
						}

						hosts.Add(host);
					}
				}
			}

			return hosts;
		}

		/// <summary>
		/// Counts hosts per license ID for the given IDs. Keys with no hosts are absent: hosts A
		/// and B on "k1" and C on "k2", queried with "k1", "k2" and "k3", give {k1: 2, k2: 1}.
		/// </summary>
		public Dictionary<string, int> GetCountByLicenseKeys(List<string> licenseKeys, bool includeRemoved = false)
		{
			var licenseKeyCounts = new Dictionary<string, int>();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			// The count is an expression column without an alias, so it is read by position as
			// column 1 below.
			queryBuilder.SelectColumns(new string[] { Schema.Host.LicenseKeyFk.Name, "COUNT (" + Schema.Host.HostId.Name + ")" });
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.LicenseKeyFk.Name, Comparison.In, string.Join(",", licenseKeys.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()));

			if (!includeRemoved)
			{
				var whereRemoved = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
				whereRemoved.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

				queryBuilder.AddWhere(whereRemoved);
			}

			queryBuilder.GroupBy(new GroupByClause(Schema.Host.LicenseKeyFk.Name));

			string query = queryBuilder.BuildQuery("GetCountByLicenseKeys");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// The check keeps the first count for a repeated key instead of letting
						// Add throw.
						if (!licenseKeyCounts.ContainsKey(database.ParseDataRowMember<string>(reader[Schema.Host.LicenseKeyFk.Name])))
						{
							licenseKeyCounts.Add(database.ParseDataRowMember<string>(reader[Schema.Host.LicenseKeyFk.Name]), database.ParseDataRowMember<int>(reader[1]));
						}
					}
				}
			}

			return licenseKeyCounts;
		}

		/// <summary>
		/// Tells whether any host has the address, compared case-insensitively. Removed hosts count
		/// by default; with includeDeleted false only rows whose Removed equals false are
		/// considered.
		/// </summary>
		public bool ExistsByAddress(string hostAddress, bool includeDeleted = true)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.HostAddress.Name, Comparison.Equals, hostAddress, ComparisonMode.OrdinalIgnoreCase);

			if (!includeDeleted)
			{
				queryBuilder.AddWhere(Schema.Host.Removed.Name, Comparison.Equals, false);
			}

			var query = queryBuilder.BuildQuery("ExistsByAddress");
			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// The first row is enough to answer.
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Resets the concurrency of hosts of one type, listed through uow.Hosts, to the type's
		/// current default. With previousDefaultConcurrency given, only hosts still at that old
		/// default change; with null, every listed host is reset. For example, with old default 4
		/// and new default 6, a host at 4 becomes 6 and a host set to 8 stays 8.
		/// </summary>
		public static void FixHostDefaults(IConfigUow uow, HostType hostType, int? previousDefaultConcurrency = null)
		{
			IEnumerable<HostBase> hosts = uow.Hosts.GetHostDetailsOnly(hostType);
			foreach (var host in hosts)
			{
				// MaxConcurrency is an int compared with an int?; when previousDefaultConcurrency
				// is null the first test is false and the second one decides.
				if (host.MaxConcurrency == previousDefaultConcurrency || previousDefaultConcurrency == null)
				{
					uow.Hosts.SetMaxConcurrency(host.ID, HostBase.GetDefaultConcurrency(hostType));
				}
			}
		}

		/// <summary>
		/// Builds the column-to-value dictionary shared by insert and full update. Enums are stored
		/// as ints and ports as one '|'-joined string; the token, override and license columns are
		/// absent, so Create and Update never change them.
		/// </summary>
		private Dictionary<string, object> MapHostValues(HostDei host)
		{
			// Ports [443, 902] become "443|902", the form Map splits back, and null ports stay
			// null. An empty CredentialsId is stored as null so the foreign key never holds an
			// empty string.
			var hostValues = new Dictionary<string, object>()
			{
				{Schema.Host.HostId.Name,          host.Id},
				{Schema.Host.HostName.Name,        host.HostName},
				{Schema.Host.HostType.Name,        (int)host.HostType},
				{Schema.Host.HostLabel.Name,       host.HostLabel},
				{Schema.Host.HostAddress.Name,     host.HostAddress},
				{Schema.Host.HostSsoAddress.Name,  host.HostSsoAddress},
				{Schema.Host.HostPorts.Name,       host.HostPorts != null ? string.Join("|", host.HostPorts.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()) : null},
				{Schema.Host.AutoBackupAllVms.Name,             Convert.ToBoolean(host.AutoBackupAllVms)},
				{Schema.Host.CredentialFk.Name,              !string.IsNullOrEmpty(host.CredentialsId) ? host.CredentialsId : null},
				{Schema.Host.ClusterFk.Name,       host.ClusterId},
				{Schema.Host.HardwareId.Name,        host.HardwareId},
				{Schema.Host.Version.Name,         host.Version},
				{Schema.Host.AccessibilityStatus.Name,         (int)host.AccessibilityStatus},
				{Schema.Host.UseManagementServerConnection.Name,         host.UseManagementServerConnection},
				{Schema.Host.Removed.Name,         host.Removed},
				{Schema.Host.MaxConcurrency.Name,         host.MaxConcurrency},
				{Schema.Host.MaxOffsiteConcurrency.Name, host.MaxOffsiteConcurrency },
				{Schema.Host.ManagedByBackupAgentFk.Name, host.ManagedByBackupAgentId},
				{Schema.Host.RestoreOnly.Name, host.RestoreOnly},
				{Schema.Host.IsAzureStackHci.Name, host.IsAzureStackHci},
				{Schema.Host.FleecingStorage.Name, host.FleecingStorage},
			};

			// Unknown is left out, so an insert leaves the column NULL and an update keeps the
			// stored value.
			if (host.HostOperatingSystem != HostOperatingSystemType.Unknown)
			{
				hostValues.Add(Schema.Host.HostOperatingSystem.Name, (int)host.HostOperatingSystem);
			}

			return hostValues;
		}

		/// <summary>
		/// One-column update used by both the override setter and its delete, carrying the new
		/// reference ID or the empty string.
		/// </summary>
		private Dictionary<string, object> MapEncryptionKeyOverrideValues(string encryptionKeyOverride)
		{
			return new Dictionary<string, object>()
			{
				{Schema.Host.EncryptionKeyOverride.Name, encryptionKeyOverride}
			};
		}

		/// <summary>
		/// Token counterpart of MapEncryptionKeyOverrideValues, used by SetAuthenticationToken and
		/// DeleteAuthenticationToken.
		/// </summary>
		private Dictionary<string, object> MapAuthenticationTokenValues(string authenticationToken)
		{
			return new Dictionary<string, object>()
			{
				{Schema.Host.AuthenticationToken.Name, authenticationToken}
			};
		}

		/// <summary>
		/// License column dictionary: SetLicense passes the key, DeleteLicense the empty string,
		/// ClearLicense null.
		/// </summary>
		private Dictionary<string, object> MapLicenseValues(string licenceId)
		{
			return new Dictionary<string, object>()
			{
				{Schema.Host.LicenseKeyFk.Name, licenceId}
			};
		}

		/// <summary>
		/// Returns the raw override reference stored on the host row, not the secret. A NULL column
		/// gives "" through DBNull.ToString; a missing host makes ExecuteScalar return null and the
		/// ToString call throw NullReferenceException.
		/// </summary>
		private string GetEncryptionKeyOverrideProtected(string hostId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.EncryptionKeyOverride.Name);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("GetEncryptionKeyOverrideProtected");
			string virtualPath;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				virtualPath = command.ExecuteScalar().ToString();
			}

			return virtualPath;
		}

		/// <summary>
		/// Token counterpart of GetEncryptionKeyOverrideProtected, with the same NULL and
		/// missing-row behaviour.
		/// </summary>
		private string GetAuthenticationTokenProtected(string hostId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectColumn(Schema.Host.AuthenticationToken.Name);
			queryBuilder.SelectFromTable(Schema.Host.TableName);
			queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.Equals, hostId);

			string query = queryBuilder.BuildQuery("GetAuthenticationTokenProtected");
			string virtualPath;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				virtualPath = command.ExecuteScalar().ToString();
			}

			return virtualPath;
		}
	}
}
