/*
 * Keeps a retention period in days for each entity, with the entity identifier stored as encoded
 * text in one column and a GUID string as the row ID. Get() lists every row, Get(entity) finds a
 * row by its encoded identifier, and Upsert uses that lookup to choose between update and insert.
 * DeleteV8Entries removes rows whose encoded entity text contains certain quoted property names.
 * PropertyEncoder.Encode writes the entity and EntityIdentifier.DecodeFromProperties reads it back
 * in Map, so a lookup only matches when encoding the same identifier produces the same text.
 */
namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
	#region

	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Globalization;

	using Lannoto.Common.Core;
	using Lannoto.Common.Tracing.Sources;
	using Lannoto.Contracts.Data.Database.Enums;
	using Lannoto.Contracts.Interfaces.Database;
	using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
	using static Lannoto.Providers.OffsiteServer.Config.Helpers.Schema;
	using Lannoto.Store.Contracts;

	using EntityRetentionPolicyModel = Lannoto.Obs.SharedContracts.EntityRetentionPolicy;

	#endregion

	public class EntityRetentionPolicies : Repository<EntityRetentionPolicyModel>, IEntityRetentionPolicies
	{
		private readonly IDatabase database;

		public EntityRetentionPolicies(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
			: base(context, repositoryProvider)
		{
			if (database == null)
			{
				throw new ArgumentNullException("database");
			}

			this.database = database;
		}

		protected override void Map(IDataRecord record, EntityRetentionPolicyModel entityRetentionPolicy)
		{
			// The row ID column goes into EntityDbId, which Get(entity) later uses to tell "found"
			// from "not found".
			entityRetentionPolicy.EntityDbId =
				this.database.ParseDataRowMember<string>(record[EntityRetentionPolicy.EntityRetentionPolicyId.Name], false);
			entityRetentionPolicy.RetentionDays =
				this.database.ParseDataRowMember<int>(record[EntityRetentionPolicy.RetentionDays.Name], false);
			var entityString = this.database.ParseDataRowMember<string>(record[EntityRetentionPolicy.Entity.Name], false);
			// Turns the stored text back into an EntityIdentifier, reversing the
			// PropertyEncoder.Encode used when writing.
			entityRetentionPolicy.Entity = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(entityString);
		}

		public List<EntityRetentionPolicyModel> Get()
		{
			var entityRetentionPolicies = new List<EntityRetentionPolicyModel>();
			var queryBuilder = this.database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(EntityRetentionPolicy.TableName);

			var query = queryBuilder.BuildQuery("Get");
			using (var command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// A new model is created for each row, so the list holds independent
						// objects; with no rows the list is returned empty.
						var entityRetentionPolicy = new  EntityRetentionPolicyModel();
						this.Map(reader, entityRetentionPolicy);
						entityRetentionPolicies.Add(entityRetentionPolicy);
					}
				}
			}

			return entityRetentionPolicies;
		}

		public EntityRetentionPolicyModel Get(EntityIdentifier entityIdentifier)
		{
			var entityRetentionPolicy = new EntityRetentionPolicyModel();
			var queryBuilder = this.database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Select;
			queryBuilder.SelectAllColumns();
			queryBuilder.SelectFromTable(EntityRetentionPolicy.TableName);

			// The lookup compares the encoded text for equality, not the decoded fields.
			queryBuilder.AddWhere(
				EntityRetentionPolicy.Entity.Name,
				Comparison.Equals,
				PropertyEncoder.Encode(entityIdentifier),
				ComparisonMode.SqliteDefault);

			var query = queryBuilder.BuildQuery("Get");
			using (var command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				using (var reader = command.ExecuteReader())
				{
					// If several rows match, each Map call overwrites the same model, so the
					// values of the last row read are returned.
					while (reader.Read())
					{
						this.Map(reader, entityRetentionPolicy);
					}
				}
			}

			// With no matching row, EntityDbId is never set and null is returned; a matching row
			// with an empty ID also gives null.
			if (string.IsNullOrEmpty(entityRetentionPolicy.EntityDbId))
			{
				return null;
			}

			return entityRetentionPolicy;
		}

		public void Upsert(EntityRetentionPolicyModel entityRetentionPolicy)
		{
			if (entityRetentionPolicy == null)
			{
				throw new ArgumentNullException("entityRetentionPolicy");
			}

			// The lookup is by entity, not by EntityDbId, so the caller's EntityDbId is replaced
			// with the stored one whenever the entity already exists.
			var existingEntityRetentionPolicy = this.Get(entityRetentionPolicy.Entity);
			if (existingEntityRetentionPolicy != null)
			{
				entityRetentionPolicy.EntityDbId = existingEntityRetentionPolicy.EntityDbId;
			}

			// On insert, an ID the caller supplied is kept, and only a missing ID is filled with a
			// new GUID.
			if (string.IsNullOrEmpty(entityRetentionPolicy.EntityDbId))
			{
				entityRetentionPolicy.EntityDbId = Guid.NewGuid().ToString();
			}

			var queryBuilder = this.database.GetQueryBuilder();
			queryBuilder.SelectFromTable(EntityRetentionPolicy.TableName);

			if (existingEntityRetentionPolicy != null)
			{
				queryBuilder.QueryType = QueryType.Update;
				queryBuilder.Updates = MapEntityRetentionPolicyValues(entityRetentionPolicy);
				// Updates the row found by the entity lookup, identified by its stored ID.
				queryBuilder.AddWhere(
					EntityRetentionPolicy.EntityRetentionPolicyId.Name,
					Comparison.Equals,
					existingEntityRetentionPolicy.EntityDbId,
					ComparisonMode.SqliteDefault);
			}
			else
			{
				queryBuilder.QueryType = QueryType.Insert;
				queryBuilder.Inserts = MapEntityRetentionPolicyValues(entityRetentionPolicy);
			}

			var query = queryBuilder.BuildQuery("Upsert");
			bool isCommandExecuted;
			using (var command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				int resultCount;
				// Any returned count, including 0, parses successfully, so zero affected rows is
				// not reported as a failure; errors from the command surface as exceptions thrown
				// by ExecuteNonQuery itself.
				isCommandExecuted = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out resultCount);
			}

			if (!isCommandExecuted)
			{
				this.Context.Tracer.Debug("Virtual Machine retention policy could not be upserted", this, "Upsert");
				throw new Exception("Virtual Machine retention policy could not be upserted");
			}
		}

		public int DeleteV8Entries()
		{
			var queryBuilder = this.database.GetQueryBuilder();
			queryBuilder.QueryType = QueryType.Delete;
			queryBuilder.SelectFromTable(EntityRetentionPolicy.TableName);
			// The two LIKE conditions are joined with Or, so a row is deleted when its entity text
			// contains either quoted name; the method returns how many rows were deleted.
			queryBuilder.AddWhere(EntityRetentionPolicy.Entity.Name, Comparison.Like, "%\"VmId\"%", ComparisonMode.SqliteDefault, LogicOperator.Or);
			queryBuilder.AddWhere(EntityRetentionPolicy.Entity.Name, Comparison.Like, "%\"PmId\"%", ComparisonMode.SqliteDefault);
			using (var command = this.Context.CreateCommand())
			{
				command.CommandText = queryBuilder.BuildQuery("DeleteV8Entries");
				return command.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Shared by the insert and update paths; the entity is encoded here the same way
		/// Get(entity) encodes it for lookup.
		/// </summary>
		private Dictionary<string, object> MapEntityRetentionPolicyValues(EntityRetentionPolicyModel entityRetentionPolicy)
		{
			var encodedEntity = PropertyEncoder.Encode(entityRetentionPolicy.Entity);
			return new Dictionary<string, object>
			{
				{ EntityRetentionPolicy.EntityRetentionPolicyId.Name, entityRetentionPolicy.EntityDbId },
				{ EntityRetentionPolicy.RetentionDays.Name, entityRetentionPolicy.RetentionDays },
				{ EntityRetentionPolicy.Entity.Name, encodedEntity }
			};
		}
	}
}
