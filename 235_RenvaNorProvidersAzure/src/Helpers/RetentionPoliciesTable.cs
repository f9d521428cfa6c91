/*
 * Stores and reads per-VM retention periods in Azure Table Storage. UpdateRetentionPolicy writes
 * one row per VM, keyed by the identifier's string form, and replaces any earlier row; it throws
 * when the service returns no entity. GetRetentionPolicies reads every row with a nonzero day
 * count, page by page, and rebuilds each VM identifier from the stored parts.
 */
namespace RenvaNor.Providers.Azure.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    using RenvaNor.Providers.Azure.Data;

    using Microsoft.Azure.Cosmos.Table;

    using RenvaNor.Contracts.CloudStorage.Data;

    /// <summary>
    /// Contains all interactions with the RetentionPoliciesTable in Azure Table Storage
    /// </summary>
    public static class RetentionPoliciesTable 
    {
        public static void UpdateRetentionPolicy(
            CloudTable table,
            CloudVirtualMachineIdentifier cloudVirtualMachineIdentifier,
            int retentionDays)
        {
            // The keys come from the identifier's ToString, while the three parts are also stored
            // as separate columns; GetRetentionPolicies reads those columns back rather than
            // parsing the key.
            var replaceEntity = new VirtualMachineRetentionPolicyEntity(cloudVirtualMachineIdentifier.ToString())
                                {
                                    CustomerId = cloudVirtualMachineIdentifier.CustomerId,
                                    ClusterId = cloudVirtualMachineIdentifier.ClusterId,
                                    VirtualMachineSystemId = cloudVirtualMachineIdentifier.VirtualMachineSystemId,
                                    RetentionDays = retentionDays
                                };

            var insertOperation = TableOperation.InsertOrReplace(replaceEntity);
            var tableRequestOptions = Common.GetTableRequestOptions();
            var result = table.Execute(insertOperation, tableRequestOptions);

            // A result that is not of the entity type is treated as a failed write and raised with
            // the identifier and day count.
            if (!(result.Result is VirtualMachineRetentionPolicyEntity))
            {
                throw new Exception(
                    string.Format(
                        Resources.Exceptions.CloudVirtualMachineIdentifierWithRetentionPolicyCouldNotBeUpdated,
                        cloudVirtualMachineIdentifier,
                        replaceEntity.RetentionDays));
            }
            var debugLog = string.Format(
                "Cloud Virtual Machine Identifier: {0} with Retention Policy: {1} set",
                cloudVirtualMachineIdentifier,
                replaceEntity.RetentionDays);
            Trace.WriteLine(debugLog);
        }

        public static List<CloudVirtualMachineRetentionPolicy> GetRetentionPolicies(CloudTable table)
        {
            var retentionPolicies = new List<CloudVirtualMachineRetentionPolicy>();
            Trace.WriteLine("Retrieving retention policies");
            if (table.Exists(Common.GetTableRequestOptions()))
            {
                // Rows with RetentionDays of 0 are left out, so storing 0 for a VM drops it from
                // the returned list without deleting its row.
                var tableQuery = new TableQuery<VirtualMachineRetentionPolicyEntity>().Where(
                    TableQuery.GenerateFilterConditionForInt("RetentionDays", QueryComparisons.NotEqual, 0));

                // A null token asks for the first page; the loop ends when the service returns no
                // continuation token, so results spread over several pages are all collected.
                TableContinuationToken token = null;
                do
                {
                    var result = table.ExecuteQuerySegmented(tableQuery, token);
                    foreach (var entity in result.Results)
                    {
                        var cloudVirtualMachineIdentifier = new CloudVirtualMachineIdentifier(
                            entity.CustomerId,
                            entity.ClusterId,
                            entity.VirtualMachineSystemId);
                        var debugLog = string.Format(
                            "Adding retention policy of  {0} for VM {1}",
                            entity.RetentionDays,
                            cloudVirtualMachineIdentifier);

                        Trace.WriteLine(debugLog);

                        retentionPolicies.Add(new CloudVirtualMachineRetentionPolicy(cloudVirtualMachineIdentifier, entity.RetentionDays));
                    }

                    token = result.ContinuationToken;
                }
                while (token != null);
            }

            // Empty when the table does not exist or no row passes the filter.
            return retentionPolicies;
        }
    }
}
