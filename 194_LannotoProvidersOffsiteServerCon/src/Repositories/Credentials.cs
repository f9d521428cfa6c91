/*
 * Stores credentials in a table whose Password column holds not the secret but the ID of a
 * separate protected-data record, which is kept through the IProtectedDatas repository taken from
 * the repository provider. Reads build a select with the query builder and map each row by its
 * Type column into a user-account or network credential. Create and Update write the protected
 * record first and then the credential row, while both delete methods remove the protected records
 * before the rows. User-account passwords go through HashUserAccountPassword, which keeps NoHash
 * or already hashed values as given and otherwise derives a Pbkdf2 hash salted with the given salt
 * or the account ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using CredentialTypes = Lannoto.Vmb.SharedContracts.Data.Config.CredentialTypes;
using Credential = Lannoto.Vmb.SharedContracts.Data.Config.Credential;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using HashType = Lannoto.Vmb.SharedContracts.Data.Config.HashType;
using Schema = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema;
using Sources = Lannoto.Common.Tracing.Sources;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
	/// <summary>
	/// Repository for credential rows; the base class supplies Context, used here for commands and
	/// tracing, and RepositoryProvider, while the injected database supplies query builders and
	/// value parsing.
	/// </summary>
	public class Credentials : Repository<Credential>, ICredentials
	{
		/// <summary>
		/// Source of query builders and of ParseDataRowMember, which turns raw reader values into
		/// typed ones for the mapping helpers.
		/// </summary>
		private readonly IDatabase database;

		/// <summary>
		/// Context and repositoryProvider are handed to the base class; only database is checked
		/// here, and a null one throws ArgumentNullException.
		/// </summary>
		public Credentials(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
			: base(context, repositoryProvider)
		{
			if (database == null)
			{
				throw new ArgumentNullException("database");
			}

			this.database = database;
		}

		/// <summary>
		/// Generic row mapping is not used here: Get maps rows through MapUserAccountCredential or
		/// MapNetworkCredential, chosen by the Type column, so calling this throws.
		/// </summary>
		protected override void Map(IDataRecord record, Credential entity)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Looks up one credential by ID. The returned Password is the protected-data record ID
		/// stored in the row, not the secret, which is why Update, ChangePassword and the deletes
		/// use it as the key into IProtectedDatas. When no row matches, or the type is not one of
		/// the two handled, the plain Credential created first is returned, so callers casting it
		/// with as get null.
		/// </summary>
		public Credential Get(string credentialId)
		{
			Credential credential = new Credential();
			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Credential.TableName);
			queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals, credentialId, ComparisonMode.SqliteDefault, LogicOperator.And);
			string query = queryBuilder.BuildQuery("Get");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					// Each matching row overwrites credential, so if several rows share the ID the
					// last one read is returned.
					while (reader.Read())
					{
						// Rows with an empty Type are skipped; a value matching no CredentialTypes
						// name makes Enum.Parse throw, and since case is ignored both "network"
						// and "Network" map to Network.
						if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
						{
							IDataRecord x = reader;
							switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(x[Schema.Credential.Type.Name]), true))
							{
								case CredentialTypes.UserAccount:
								{
									credential = MapUserAccountCredential(database, reader);
								}
									break;
								case CredentialTypes.Network:
								{
									credential = MapNetworkCredential(database, reader);
								}
									break;
							}
						}
					}
				}
			}

			return credential;
		}

		/// <summary>
		/// Listing all credentials is not supported and throws NotSupportedException.
		/// </summary>
		public List<Credential> GetAll()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Create a new Credential Record
		/// 
		/// Implicit behaviour for UserAccountCredential Type is to Hash the password.
		/// </summary>
		/// <param name="credential"></param>
		/// <param name="salt">To be used for setting the salt of a new vm.  Directly from Profile</param>
		/// <returns></returns>
		public string Create(Credential credential, string salt = "")
		{
			// The ID is required up front because it is written as the row key and returned on
			// success.
			if (string.IsNullOrEmpty(credential.ID))
			{
				throw new Exception("Missing Credential ID");
			}

			bool success;
			// Fallback record used when the object is not the subclass its CredentialType implies;
			// a real record gets a fresh GUID below, and that GUID becomes the row's Password
			// value.
			ProtectedData protectedData = new ProtectedData();
			IProtectedDatas ProtectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();

			switch (credential.CredentialType)
			{

				case CredentialTypes.UserAccount:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type UserAccount", this, "Create");

					UserAccountCredential userAccountCredential = credential as UserAccountCredential;
					if (userAccountCredential != null)
					{
						// NoHash stores the password as given, with null turned into an empty
						// string.
						if (userAccountCredential.HashType == HashType.NoHash)
						{
							protectedData = (new ProtectedData
							{
								ID = Guid.NewGuid().ToString(),
								Value = userAccountCredential.Password ?? ""
							});
						}
						else
						{
							// Any hash type other than NoHash is normalised to Pbkdf2 before
							// hashing, and because MapCredentialValues reads HashType from this
							// same object, the inserted row records Pbkdf2 as well.
							userAccountCredential.HashType = HashType.Pbkdf2;
							// The salt comes from the caller's profile when given; when empty,
							// HashUserAccountPassword salts with the credential ID.
							string hashUserAccountPassword = HashUserAccountPassword(userAccountCredential, salt);
							protectedData = (new ProtectedData
							{
								ID = Guid.NewGuid().ToString(),
								Value = hashUserAccountPassword ?? ""
							});
						}
					}

					// The protected record must exist before the insert, since the row only stores
					// its ID.
					ProtectedDatas.Create(protectedData, false);
				} break;

				case CredentialTypes.Network:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type Network", this, "Create");

					NetworkCredential networkCredential = credential as NetworkCredential;
					if (networkCredential != null)
					{
						// Network passwords are never hashed; the secret goes into the protected
						// record as given, null becoming empty.
						protectedData = (new ProtectedData
						{
							ID = Guid.NewGuid().ToString(),
							Value = networkCredential.Password ?? ""
						});
					}

					ProtectedDatas.Create(protectedData, false);

				} break;
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			// The insert writes every credential column, with Password set to protectedData.ID
			// rather than to the secret.
			queryBuilder.QueryType = QueryType.Insert;
			queryBuilder.SelectFromTable(Schema.Credential.TableName);
			queryBuilder.Inserts = MapCredentialValues(credential, protectedData);
			string query = queryBuilder.BuildQuery("Create");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out _);
			}

			if (success)
			{
				Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + credential.ID + " has been created", this, "Create");
				return credential.ID;
			}

			Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + credential.ID + " could not be created - Command Failed", this, "Create");
			throw new Exception("Failed to create credential");
		}

		/// <summary>
		/// Update an existing Credential Record including masked data record
		/// 
		/// Changes to credential types and/or hash values (or type) are prohibited.  
		/// e.g. an existing UserAccountCredential cannot be changed to NetworkCredential via 
		/// this method and a Network Credential cannot be changed to a UserAccountCredential
		/// 
		/// </summary>
		/// <param name="credential"></param>
		/// <param name="salt">To be used for setting the salt of a new vm.  Directly from Profile</param>
		public void Update(Credential credential, string salt = "")
		{
			bool success;
			ProtectedData protectedData = new ProtectedData();
			IProtectedDatas ProtectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();

			// Both branches read the stored credential first, since its Password field is the
			// protected-data ID to overwrite; a null from either as cast, whether from a type
			// mismatch or from an ID with no row, throws.
			switch (credential.CredentialType)
			{
				case CredentialTypes.UserAccount:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type UserAccount", this, "Update");

					UserAccountCredential inputCredential = credential as UserAccountCredential;
					UserAccountCredential existingCredential = Get(credential.ID) as UserAccountCredential;

					if (existingCredential != null && inputCredential != null)
					{
						// To hash the password, we need the type of hash and number of hash interations
						inputCredential.HashIterations = existingCredential.HashIterations;
						// Copying the stored hash type as well keeps the new hash in the account's
						// existing scheme, and since MapCredentialValues reads these fields, the
						// row update writes the same hash settings back, so this method never
						// changes them.
						inputCredential.HashType = existingCredential.HashType;
						string hashUserAccountPassword = HashUserAccountPassword(inputCredential, salt);

						// The protected record keeps its ID and only its value is replaced, so the
						// row's link to it stays valid.
						protectedData = new ProtectedData() { ID = existingCredential.Password, Value = hashUserAccountPassword };
					}
					else
					{
						Sources.TraceSourceExtensions.Debug(Context.Tracer, "Change of Credential Type is not supported", this, "Update");
						throw new Exception("Change of Credential Type is not supported");
					}

					ProtectedDatas.Update(protectedData);

				} break;

				case CredentialTypes.Network:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type Network", this, "Update");

					NetworkCredential inputCredential = credential as NetworkCredential;
					NetworkCredential existingCredential = Get(credential.ID) as NetworkCredential;
					if (existingCredential != null && inputCredential != null)
					{
						// Network passwords are replaced as given, without hashing.
						protectedData = new ProtectedData() { ID = existingCredential.Password, Value = inputCredential.Password };
					}
					else
					{
						throw new Exception("Change of Credential Types not supported");
					}

					ProtectedDatas.Update(protectedData);
				} break;
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Credential.TableName);
			// Every column from MapCredentialValues is rewritten, including Password, which here
			// is the existing protected ID, so the link to the secret is unchanged.
			queryBuilder.Updates = MapCredentialValues(credential, protectedData);
			queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals,
				credential.ID, ComparisonMode.SqliteDefault, LogicOperator.And);
			string query = queryBuilder.BuildQuery("Update");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				success = int.TryParse(
					command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
					out _);
			}

			if (!success)
			{
				Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + credential.ID + " could not be updated - Command Failed", this, "Update");
				throw new Exception("Failed to update Credential");
			}

			Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + credential.ID + " has been updated", this, "Update");
		}

		/// <summary>
		/// Update a UserAccount Credential associated hash only
		/// This is a helper function for older accounts 
		/// </summary>
		/// <param name="id">Credential Record ID</param>
		/// <param name="hashType">Hased Type to be Set</param>
		/// <param name="hashIterations">Number of Hash Iterations to be set</param> 
		public void UpdateHashType(string id, HashType hashType, int hashIterations)
		{
			bool success;
			// Only the two hash columns are set, with the hash type stored as its integer value;
			// the protected password value is left untouched.
			Dictionary<string, object> updateValues = new Dictionary<string, object>
			{
				{Schema.Credential.HashType.Name, (int)hashType},
				{Schema.Credential.HashIterations.Name, hashIterations}
			};

			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Credential.TableName);
			queryBuilder.Updates = updateValues;
			queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals,
				id, ComparisonMode.SqliteDefault, LogicOperator.And);
			string query = queryBuilder.BuildQuery("UpdateHashType");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				success = int.TryParse(
					command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
					out _);
			}

			if (!success)
			{
				Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + id + " hash type could not be updated - Command Failed", this, "UpdateHashType");
				throw new Exception("Failed to update Credential");
			}

			Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + id + " hash type has been updated", this, "UpdateHashType");
		}

		public void ChangePassword(Credential credential, string salt = "")
		{
			ProtectedData protectedData = new ProtectedData();
			IProtectedDatas ProtectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();

			// Only the protected record changes here; the credential row, including its hash type
			// and iterations, stays as stored.
			switch (credential.CredentialType)
			{
				case CredentialTypes.UserAccount:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type UserAccount", this, "ChangePassword");

					UserAccountCredential inputCredential = credential as UserAccountCredential;
					UserAccountCredential existingCredential = Get(credential.ID) as UserAccountCredential;

					if (existingCredential != null && inputCredential != null)
					{
						// Unlike Update, the hash type comes from the input credential rather than
						// the stored one; NoHash stores the password as given, and anything else
						// goes through HashUserAccountPassword, which throws for clear-text
						// passwords whose type is neither NoHash nor Pbkdf2.
						if (inputCredential.HashType == HashType.NoHash)
						{
							protectedData = new ProtectedData() { ID = existingCredential.Password, Value = inputCredential.Password };
						}
						else
						{
							string hashUserAccountPassword = HashUserAccountPassword(inputCredential, salt);
							protectedData = new ProtectedData() { ID = existingCredential.Password, Value = hashUserAccountPassword };
						}
					}
					else
					{
						Sources.TraceSourceExtensions.Debug(Context.Tracer, "Change of Credential Type is not supported", this, "ChangePassword");
						throw new Exception("Change of Credential Type is not supported");
					}

					// User-account secrets are written with Upsert, while network secrets below
					// use Update.
					ProtectedDatas.Upsert(protectedData);
				} break;

				case CredentialTypes.Network:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type Network", this, "ChangePassword");

					NetworkCredential inputCredential = credential as NetworkCredential;
					NetworkCredential existingCredential = Get(credential.ID) as NetworkCredential;
					if (existingCredential != null && inputCredential != null)
					{
						protectedData = new ProtectedData() { ID = existingCredential.Password, Value = inputCredential.Password };
					}
					else
					{
						throw new Exception("Change of Credential Types not supported");
					}

					ProtectedDatas.Update(protectedData);
				} break;
			}

			Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential Password ID: " + credential.ID + " has been updated", this, "ChangePassword");
		}

		public void ChangeUsername(Credential credential, string grantedToEntityId = null)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			queryBuilder.QueryType = QueryType.Update;
			queryBuilder.SelectFromTable(Schema.Credential.TableName);
			// Type, username and domain are rewritten while the ID, Password and hash iterations
			// columns are left alone.
			queryBuilder.Updates = MapChangeUsernameValues(credential, grantedToEntityId);
			queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals,
				credential.ID, ComparisonMode.SqliteDefault, LogicOperator.And);
			string query = queryBuilder.BuildQuery("ChangeUsername");

			bool success;

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				// Unlike the other updates, success here means at least one row changed, so an ID
				// with no row throws.
				success = command.ExecuteNonQuery() > 0;
			}

			if (!success)
			{
				Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + credential.ID + " could not be updated - Command Failed", this, "ChangeUsername");
				throw new Exception("Failed to update Credential");
			}

			Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + credential.ID + " has been updated", this, "ChangeUsername");
		}

		/// <summary>
		/// Delete an existing Credential Record including delete masked data record
		/// </summary>
		/// <param name="credentialId"></param>
		public void Delete(string credentialId)
		{
			ProtectedData protectedData = new ProtectedData();
			// The row is read first because its Password column names the protected record to
			// remove, and that record is deleted before the row itself.
			Credential credential = Get(credentialId);
			IProtectedDatas ProtectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();

			switch (credential.CredentialType)
			{

				case CredentialTypes.UserAccount:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type UserAccount", this, "Delete");

					UserAccountCredential userAccountCredential = credential as UserAccountCredential;
					if (userAccountCredential != null)
					{
						protectedData = (new ProtectedData
						{
							ID = userAccountCredential.Password
						});
					}

					ProtectedDatas.Delete(protectedData.ID);

				} break;

				case CredentialTypes.Network:
				{
					Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential is of type Network", this, "Delete");

					NetworkCredential networkCredential = credential as NetworkCredential;
					if (networkCredential != null)
					{
						protectedData = (new ProtectedData
						{
							ID = networkCredential.Password
						});
					}

					ProtectedDatas.Delete(protectedData.ID);

				} break;
			}

			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			queryBuilder.QueryType = QueryType.Delete;
			queryBuilder.SelectFromTable(Schema.Credential.TableName);
			queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals, credential.ID, ComparisonMode.SqliteDefault, LogicOperator.And);
			string query = queryBuilder.BuildQuery("Delete");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				command.ExecuteNonQuery();
			}

			Sources.TraceSourceExtensions.Debug(Context.Tracer, "Credential ID: " + credentialId + " has been deleted", this, "Delete");

		}

		/// <summary>
		/// Handling a Set of IDs to be deleted
		/// </summary>
		/// <param name="credentialIds"></param>
		public void Delete(IEnumerable<string> credentialIds)
		{
			IProtectedDatas ProtectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
			
			List<string> credentialGuidCollection = new List<string>();
			// The IDs are materialised once because they are walked twice, in the loop and again
			// for the IN list, and a lazy sequence would otherwise be evaluated twice.
			string[] ids = credentialIds as string[] ?? credentialIds.ToArray();

			// Each ID costs one Get to learn its protected record ID; all of those records are
			// then removed in a single call before any row is deleted.
			foreach (string credentialId in ids)
			{
				Credential credential = Get(credentialId);

				ProtectedData protectedData = new ProtectedData();
				switch (credential.CredentialType)
				{

					case CredentialTypes.UserAccount:
					{
						UserAccountCredential userAccountCredential = credential as UserAccountCredential;
						if (userAccountCredential != null)
						{
							protectedData = (new ProtectedData
							{
								ID = userAccountCredential.Password
							});
						}

						credentialGuidCollection.Add(protectedData.ID);

					} break;

					case CredentialTypes.Network:
					{
						NetworkCredential networkCredential = credential as NetworkCredential;
						if (networkCredential != null)
						{
							protectedData = (new ProtectedData
							{
								ID = networkCredential.Password
							});
						}

						credentialGuidCollection.Add(protectedData.ID);

					} break;
				}
			}

			ProtectedDatas.Delete(credentialGuidCollection);

			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			queryBuilder.QueryType = QueryType.Delete;
			queryBuilder.SelectFromTable(Schema.Credential.TableName);

			// The IN list quotes each ID and doubles embedded single quotes, with null treated as
			// empty: IDs a and o'b give 'a','o''b'.
			queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.In, string.Join(",", ids.Select((s) => $"'{(s ?? string.Empty).Replace("'", "''")}'").ToArray()), ComparisonMode.SqliteDefault, LogicOperator.And);
			string query = queryBuilder.BuildQuery("Delete");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;
				command.ExecuteNonQuery();
			}
		}

		private static UserAccountCredential MapUserAccountCredential(IDatabase database, IDataRecord record)
		{
			// A NULL hash type reads as NoHash and NULL iterations as 0; Enum.Parse accepts a
			// member name or its numeric text, which matters because inserts and UpdateHashType
			// store the type as an integer.
			HashType hashType = record[Schema.Credential.HashType.Name] == DBNull.Value ? HashType.NoHash : (HashType)Enum.Parse(typeof(HashType), database.ParseDataRowMember<string>(record[Schema.Credential.HashType.Name]), true);
			int hashIterations = (record[Schema.Credential.HashIterations.Name] == DBNull.Value ? 0 : database.ParseDataRowMember<int>(record[Schema.Credential.HashIterations.Name]));

			// The final argument is true only for rows whose hash type is NoHash.
			return new UserAccountCredential(
				database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
				database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
				database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]),
				hashType, hashIterations, hashType == HashType.NoHash);
		}

		private static NetworkCredential MapNetworkCredential(IDatabase database, IDataRecord record)
		{
			// Network rows carry a domain, and no hash columns are read for them.
			return new NetworkCredential(

				database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
				database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
				database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]),
				database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
		}

		/// <summary>
		/// Builds the full column set for insert and update, with Password always receiving the
		/// protected-data ID. The casts are direct, so a credential whose CredentialType disagrees
		/// with its class throws InvalidCastException, and a type that neither case handles yields
		/// an empty dictionary.
		/// </summary>
		private static Dictionary<string, object> MapCredentialValues(Credential credential, ProtectedData protectedData)
		{
			Dictionary<string, object> result = new Dictionary<string, object>();

			switch (credential.CredentialType)
			{
				case CredentialTypes.UserAccount:
				{
					UserAccountCredential account = (UserAccountCredential)credential;

					result.Add(Schema.Credential.CredentialId.Name, account.ID);
					result.Add(Schema.Credential.Type.Name, Enum.GetName(typeof(CredentialTypes), credential.CredentialType));
					result.Add(Schema.Credential.Username.Name, account.Username);
					result.Add(Schema.Credential.Password.Name, protectedData.ID);
					// User accounts have no domain, so an empty string is stored in that column.
					result.Add(Schema.Credential.Domain.Name, string.Empty);
					result.Add(Schema.Credential.HashType.Name, (int)(account).HashType);
					result.Add(Schema.Credential.HashIterations.Name, account.HashIterations);
					break;
				}
				case CredentialTypes.Network:
				{
					NetworkCredential network = (NetworkCredential)credential;

					result.Add(Schema.Credential.CredentialId.Name, network.ID);
					result.Add(Schema.Credential.Type.Name, Enum.GetName(typeof(CredentialTypes), credential.CredentialType));
					result.Add(Schema.Credential.Username.Name, network.Username);
					result.Add(Schema.Credential.Password.Name, protectedData.ID);
					result.Add(Schema.Credential.Domain.Name, network.Domain);
					result.Add(Schema.Credential.HashType.Name, (int)(network).HashType);
					result.Add(Schema.Credential.HashIterations.Name, network.HashIterations);
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Column set for ChangeUsername; it leaves out the ID and Password columns, so the link to
		/// the protected record is never touched.
		/// </summary>
		private static Dictionary<string, object> MapChangeUsernameValues(Credential credential, string grantedToEntityId)
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			switch (credential.CredentialType)
			{
				case CredentialTypes.UserAccount:
				{
					UserAccountCredential account = (UserAccountCredential)credential;
					result.Add(Schema.Credential.Type.Name, Enum.GetName(typeof(CredentialTypes), credential.CredentialType));
					result.Add(Schema.Credential.Username.Name, account.Username);
					result.Add(Schema.Credential.Domain.Name, string.Empty);
					// For user accounts the hash type depends only on grantedToEntityId: null or
					// empty gives Pbkdf2, anything else NoHash; network rows get no hash column
					// here.
					result.Add(Schema.Credential.HashType.Name, string.IsNullOrEmpty(grantedToEntityId) ? HashType.Pbkdf2 : HashType.NoHash);
					break;
				}
				case CredentialTypes.Network:
				{
					NetworkCredential network = (NetworkCredential)credential;
					result.Add(Schema.Credential.Type.Name, Enum.GetName(typeof(CredentialTypes), credential.CredentialType));
					result.Add(Schema.Credential.Username.Name, network.Username);
					result.Add(Schema.Credential.Domain.Name, network.Domain);
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Convenience overload that takes the hash type, ID, password and clear-text flag from the
		/// account itself.
		/// </summary>
		public static string HashUserAccountPassword(UserAccountCredential account, string salt = "")
		{
			return HashUserAccountPassword(account.HashType, account.ID, account.Password, salt, account.PasswordIsClearText);
		}

		/// <summary>
		/// A null or empty password gives an empty string, and a password not marked as clear text
		/// is returned unchanged, so an already hashed value is not hashed again. For clear text,
		/// NoHash returns it as is, Pbkdf2 hashes it with HashTools, and any other type throws
		/// InvalidOperationException.
		/// </summary>
		public static string HashUserAccountPassword(HashType hashtype, string accountid, string passwordToHash, string salt = "", bool passwordIsClearText = true)
		{
			if (string.IsNullOrEmpty(passwordToHash))
			{
				return "";
			}

			if (passwordIsClearText)
			{
				switch (hashtype)
				{
					case HashType.NoHash:
						return passwordToHash;
					case HashType.Pbkdf2:
						HashTools passwordHasher = new HashTools();
						// An empty salt falls back to the account ID: accountid "c1" with salt ""
						// uses "c1", while salt "s9" uses "s9"; the chosen value fills both of
						// HashPassword's first two arguments.
						string useSalt = string.IsNullOrEmpty(salt) ? accountid : salt;
						return passwordHasher.HashPassword(useSalt, useSalt, passwordToHash);
				}
				throw new InvalidOperationException(hashtype + " is not supported");
			}

			return passwordToHash;
		}

		/// <summary>
		/// Runs the same select as Get but returns true as soon as the first row arrives, without
		/// mapping it; an empty result gives false.
		/// </summary>
		public bool Exists(string credentialId)
		{
			IQueryBuilder queryBuilder = database.GetQueryBuilder();

			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(Schema.Credential.TableName);
			queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals, credentialId, ComparisonMode.SqliteDefault, LogicOperator.And);
			string query = queryBuilder.BuildQuery("Exists");

			using (IDbCommand command = Context.CreateCommand())
			{
				command.CommandText = query;

				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
