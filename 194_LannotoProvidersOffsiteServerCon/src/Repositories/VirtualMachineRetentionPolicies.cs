/*
 * Keeps per-VM retention policies, holding retention days and a VM database id, in a configuration
 * table. A row is keyed either by an encoded entity identifier or by a pair of cluster and VM
 * system ids. Reads build a select with the injected database's query builder, run it through a
 * Context command and fill VirtualMachineRetentionPolicy objects through Map. Map prefers the
 * encoded entity column and reads the cluster and VM columns only when that column is empty.
 * Upsert finds an existing row by one of the two keys, then updates or inserts through
 * MapVirtualMachineRetentionPolicyValues, which always writes the entity text and clears the
 * cluster and VM system columns.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Config.Repositories;
using Lannoto.Common.Core;
using System;
using VirtualMachineRetentionPolicySchema = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema.VirtualMachineRetentionPolicy;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    public class VirtualMachineRetentionPolicies : Repository<VirtualMachineRetentionPolicy>, IVirtualMachineRetentionPolicies
    {
        private readonly IDatabase database;

        public VirtualMachineRetentionPolicies(IConfigContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            // Fails at construction, since every query and every parse in this class goes through
            // database.
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            this.database = database;
        }

        /// <summary>
        /// The entity column wins. When it holds text, it is decoded back to an EntityIdentifier,
        /// and ClusterId and VmSystemId are forced to null even if their columns hold values. When
        /// it is empty, Entity is left as the instance had it and the two id columns are copied
        /// instead.
        /// </summary>
        protected override void Map(IDataRecord record, VirtualMachineRetentionPolicy virtualMachineRetentionPolicy)
        {
            virtualMachineRetentionPolicy.ID = database.ParseDataRowMember<string>(record[VirtualMachineRetentionPolicySchema.VirtualMachineRetentionPolicyId.Name]);
            virtualMachineRetentionPolicy.VmDbId = database.ParseDataRowMember<string>(record[VirtualMachineRetentionPolicySchema.VmDbId.Name]);
            virtualMachineRetentionPolicy.RetentionDays = database.ParseDataRowMember<int>(record[VirtualMachineRetentionPolicySchema.RetentionDays.Name]);

            string entityStr = database.ParseDataRowMember<string>(record[VirtualMachineRetentionPolicySchema.Entity.Name]);
            if (!string.IsNullOrEmpty(entityStr))
            {
                // The decoding must mirror the PropertyEncoder.Encode used when writing, because
                // lookups compare that encoded text directly.
                virtualMachineRetentionPolicy.Entity = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(entityStr);

                virtualMachineRetentionPolicy.ClusterId = null;
                virtualMachineRetentionPolicy.VmSystemId = null;
            }
            else
            {
                virtualMachineRetentionPolicy.ClusterId = database.ParseDataRowMember<string>(record[VirtualMachineRetentionPolicySchema.ClusterId.Name]);
                virtualMachineRetentionPolicy.VmSystemId = database.ParseDataRowMember<string>(record[VirtualMachineRetentionPolicySchema.VmSystemId.Name]);
            }
        }

        public List<VirtualMachineRetentionPolicy> Get()
        {
            // An empty table gives an empty list, and each row gets its own instance.
            List<VirtualMachineRetentionPolicy> foundVirtualMachineRetentionPolicies = new List<VirtualMachineRetentionPolicy>();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(VirtualMachineRetentionPolicySchema.TableName);
            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VirtualMachineRetentionPolicy foundVirtualMachineRetentionPolicy = new VirtualMachineRetentionPolicy();
                        Map(reader, foundVirtualMachineRetentionPolicy);
                        foundVirtualMachineRetentionPolicies.Add(foundVirtualMachineRetentionPolicy);
                    }
                }
            }
            return foundVirtualMachineRetentionPolicies;
        }

        public VirtualMachineRetentionPolicy Get(EntityIdentifier entityIdentifier)
        {
            VirtualMachineRetentionPolicy foundVirtualMachineRetentionPolicy = new VirtualMachineRetentionPolicy();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(VirtualMachineRetentionPolicySchema.TableName);

            // The match is on exact encoded text, so it finds only rows whose entity column was
            // written by the same encoder for an equal identifier. Rows that hold only cluster and
            // VM ids are never found here.
            string entityStr = PropertyEncoder.Encode(entityIdentifier);
            queryBuilder.AddWhere(VirtualMachineRetentionPolicySchema.Entity.Name, Comparison.Equals, entityStr);

            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {

                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    // If several rows match, each is mapped onto the same instance, and the last
                    // one read is returned.
                    while (reader.Read())
                    {
                        Map(reader, foundVirtualMachineRetentionPolicy);
                    }
                }
            }

            // When no row matches, ID stays unset and the caller gets null.
            if (string.IsNullOrEmpty(foundVirtualMachineRetentionPolicy.ID))
            {
                return null;
            }

            return foundVirtualMachineRetentionPolicy;
        }

        public VirtualMachineRetentionPolicy Get(ClusterVmIdentifier clusterVmIdentifier)
        {
            VirtualMachineRetentionPolicy foundVirtualMachineRetentionPolicy = new VirtualMachineRetentionPolicy();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(VirtualMachineRetentionPolicySchema.TableName);
            // Filters on the cluster id and the VM system id together. Every write in this class
            // stores null in both columns, so only rows that Upsert has not rewritten can match.
            queryBuilder.AddWhere(VirtualMachineRetentionPolicySchema.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId);
            queryBuilder.AddWhere(VirtualMachineRetentionPolicySchema.VmSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId);

            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, foundVirtualMachineRetentionPolicy);
                    }
                }
            }

            if (string.IsNullOrEmpty(foundVirtualMachineRetentionPolicy.ID))
            {
                return null;
            }

            return foundVirtualMachineRetentionPolicy;
        }

        /// <summary>
        /// schemaUpdate picks the lookup key: true finds the existing row by cluster and VM system
        /// ids, and false finds it by the encoded Entity. Either way, the write stores the encoded
        /// Entity and nulls the pair columns. So with schemaUpdate true, a row found by the pair
        /// can afterwards be found only by Entity.
        /// </summary>
        public void Upsert(VirtualMachineRetentionPolicy virtualMachineRetentionPolicy, bool schemaUpdate = false)
        {
            if (virtualMachineRetentionPolicy == null)
                throw new System.ArgumentNullException(nameof(virtualMachineRetentionPolicy));

            ClusterVmIdentifier clusterVmIdentifier = new ClusterVmIdentifier
            {
                ClusterId = virtualMachineRetentionPolicy.ClusterId,
                VirtualMachineSystemId = virtualMachineRetentionPolicy.VmSystemId
            };

            VirtualMachineRetentionPolicy foundVirtualMachineRetentionPolicy = schemaUpdate ? Get(clusterVmIdentifier) : Get(virtualMachineRetentionPolicy.Entity);
            // A found row's ID overrides any ID the caller set, so the update targets that row and
            // the caller's object ends up carrying the stored ID.
            if (foundVirtualMachineRetentionPolicy != null)
            {
                virtualMachineRetentionPolicy.ID = foundVirtualMachineRetentionPolicy.ID;
            }

            // Reached with an empty ID only when no row was found, since a found row always has a
            // non-empty ID. A caller-supplied ID is kept for the insert; otherwise a new GUID
            // string is assigned on the passed object.
            if (string.IsNullOrEmpty(virtualMachineRetentionPolicy.ID))
            {
                virtualMachineRetentionPolicy.ID = System.Guid.NewGuid().ToString();
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.SelectFromTable(VirtualMachineRetentionPolicySchema.TableName);

            if (foundVirtualMachineRetentionPolicy != null)
            {
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.Updates = MapVirtualMachineRetentionPolicyValues(virtualMachineRetentionPolicy);
                // The filter uses the found row's ID, which is the same value just copied onto the
                // caller's object.
                queryBuilder.AddWhere(VirtualMachineRetentionPolicySchema.VirtualMachineRetentionPolicyId.Name, Comparison.Equals, foundVirtualMachineRetentionPolicy.ID);
            }
            else
            {
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.Inserts = MapVirtualMachineRetentionPolicyValues(virtualMachineRetentionPolicy);
            }

            string query = queryBuilder.BuildQuery();
            bool success;
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                int response;
                // Success means the affected-row count's invariant text parsed as an int; no count
                // is compared, and nothing is logged on success.
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out response);
            }

            string methodName = MethodBase.GetCurrentMethod().Name;
            if (!success)
            {
                Context.Log(methodName, "Virtual Machine retention policy could not be upserted", null);
                // The failure is logged under the method's name, then thrown with the same
                // plain-text message.
                throw new System.Exception("Virtual Machine retention policy could not be upserted");
            }
        }

        private Dictionary<string, object> MapVirtualMachineRetentionPolicyValues(VirtualMachineRetentionPolicy virtualMachineRetentionPolicy)
        {
            // Uses the same encoder as Get(EntityIdentifier), so a row written here can later be
            // found with an equal identifier.
            string entityStr = PropertyEncoder.Encode(virtualMachineRetentionPolicy.Entity);

            // VmSystemId and ClusterId are written as null on both insert and update, so the
            // cluster and VM fields set on the object are never stored, and Map will read Entity
            // for this row instead.
            Dictionary<string, object> map = new Dictionary<string, object>
            {
                { VirtualMachineRetentionPolicySchema.VirtualMachineRetentionPolicyId.Name, virtualMachineRetentionPolicy.ID },
                { VirtualMachineRetentionPolicySchema.VmSystemId.Name, null },
                { VirtualMachineRetentionPolicySchema.ClusterId.Name, null },
                { VirtualMachineRetentionPolicySchema.VmDbId.Name, virtualMachineRetentionPolicy.VmDbId },
                { VirtualMachineRetentionPolicySchema.RetentionDays.Name, virtualMachineRetentionPolicy.RetentionDays },
                { VirtualMachineRetentionPolicySchema.Entity.Name, entityStr }
            };

            return map;
        }
    }
}
