/*
 * Tracks the last known set of BaaS accounts and turns differences against a new snapshot into
 * batched database instructions. The snapshot is held in the inherited previousInfrastructure. It
 * is loaded when the object is built and passed to SaveNewInfrastructure after each add, update or
 * remove. ComputeDifference compares a given snapshot, such as one built by GetInfrastructure,
 * with that stored state and yields add, update and delete instructions in batches of 50.
 * ComputeResyncDatabaseInstructionCollection instead emits every current account as an add with
 * Reset set. Public methods that read or change the stored state take the inherited deltaSyncRoot
 * lock, and most public methods trace exceptions rather than throw them.
 */
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WelleRix.Sdk.Provider.Data
{
    internal class BaasDeltaProvider : DeltaProvider<BaasInfrastructure>, IBaasDeltaProvider, IDeltaProvider<BaasInfrastructure>
    {
        /// <summary>
        /// Supplies the client and entity IDs that GetInfrastructure fills into accounts lacking
        /// them.
        /// </summary>
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// Maximum number of instructions per DatabaseInstructionCollection. For example, 120
        /// instructions become batches of 50, 50 and 20.
        /// </summary>
        private readonly int batchSize = 50;

        /// <summary>
        /// A null cacheProvider throws ArgumentNullException. The stored snapshot is loaded here,
        /// so previousInfrastructure is set before any other method runs.
        /// </summary>
        internal BaasDeltaProvider(ILogProvider logProvider, IFileFolderManagerProvider fileFolderManagerProvider, ISecurityProvider securityProvider, ICacheProvider cacheProvider)
            : base(logProvider, fileFolderManagerProvider, securityProvider)
        {
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException("cacheProvider");
            LoadPreviousInfrastructure();
        }

        /// <summary>
        /// A null result from GetPreviousInfrastructure is replaced by an empty BaasInfrastructure.
        /// Any exception is traced and handled the same way, so construction does not fail on a
        /// load error.
        /// </summary>
        private void LoadPreviousInfrastructure()
        {
            try
            {
                previousInfrastructure = GetPreviousInfrastructure();
                if (previousInfrastructure == null)
                {
                    previousInfrastructure = new BaasInfrastructure();
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                previousInfrastructure = new BaasInfrastructure();
            }
        }

        /// <summary>
        /// Runs DeletePreviousInfrastructure under the lock and makes sure previousInfrastructure
        /// is non-null afterwards. On an exception it is replaced with an empty BaasInfrastructure,
        /// and the next ComputeDifference compares against that.
        /// </summary>
        public void ResetDeltaProvider()
        {
            lock (deltaSyncRoot)
            {
                try
                {
                    DeletePreviousInfrastructure();
                    if (previousInfrastructure == null)
                    {
                        previousInfrastructure = new BaasInfrastructure();
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                    previousInfrastructure = new BaasInfrastructure();
                }
            }
        }

        /// <summary>
        /// Splits the instructions, in order, into consecutive groups of batchSize. Index i starts
        /// a new group when i % 50 == 0 and otherwise joins the last group. An empty list yields an
        /// empty result, and every group carries the same Reset flag. Exceptions are traced and
        /// then rethrown to the caller.
        /// </summary>
        private List<DatabaseInstructionCollection> BatchDatabaseInstructions(List<DatabaseInstruction> databaseInstructions, bool reset)
        {
            try
            {
                List<DatabaseInstructionCollection> list = new List<DatabaseInstructionCollection>();
                for (int i = 0; i < databaseInstructions.Count; i++)
                {
                    if (i % batchSize == 0)
                    {
                        DatabaseInstructionCollection databaseInstructionCollection = new DatabaseInstructionCollection
                        {
                            DatabaseInstructions = new List<DatabaseInstruction>(),
                            Reset = reset
                        };
                        databaseInstructionCollection.DatabaseInstructions.Add(databaseInstructions[i]);
                        list.Add(databaseInstructionCollection);
                    }
                    else
                    {
                        list[list.Count - 1].DatabaseInstructions.Add(databaseInstructions[i]);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                throw;
            }
        }

        /// <summary>
        /// A key in the current snapshot gives an update instruction if it was present before, and
        /// an add instruction otherwise. Keys found only in the previous snapshot give deletes.
        /// Deletes are always kept. Adds and updates are kept only when their Values are non-null
        /// and non-empty, so an update with no values does not count as a change.
        /// </summary>
        private List<DatabaseInstruction> ComputeBaasAccountDifference(Dictionary<string, BaasAccount> previousBaasAccounts, Dictionary<string, BaasAccount> currentBaasAccounts)
        {
            Dictionary<string, DatabaseInstruction> dictionary = new Dictionary<string, DatabaseInstruction>();
            foreach (KeyValuePair<string, BaasAccount> currentBaasAccount in currentBaasAccounts)
            {
                if (previousBaasAccounts.ContainsKey(currentBaasAccount.Key))
                {
                    DatabaseInstruction databaseInstruction = currentBaasAccount.Value.ToUpdateDatabaseInstruction(previousBaasAccounts[currentBaasAccount.Key]);
                    dictionary.Add(currentBaasAccount.Key, databaseInstruction);
                }
                else
                {
                    dictionary.Add(currentBaasAccount.Key, currentBaasAccount.Value.ToAddDatabaseInstruction());
                }
            }
            foreach (KeyValuePair<string, BaasAccount> previousBaasAccount in previousBaasAccounts)
            {
                if (!dictionary.ContainsKey(previousBaasAccount.Key))
                {
                    dictionary.Add(previousBaasAccount.Key, previousBaasAccount.Value.ToDeleteDatabaseInstruction());
                }
            }
            return (from x in dictionary.Values
                    where (x.ActionType != ActionType.Delete && x.Values != null && x.Values.Any()) || x.ActionType == ActionType.Delete
                    select x).ToList();
        }

        /// <summary>
        /// Replaces the entry with the same Id in previousInfrastructure, or adds a new one. A
        /// later duplicate Id in the input overwrites an earlier one.
        /// </summary>
        private void UpsertBaasAccounts(List<BaasAccount> baasAccounts)
        {
            foreach (BaasAccount baasAccount in baasAccounts)
            {
                if (previousInfrastructure.BaasAccounts.ContainsKey(baasAccount.Id))
                {
                    previousInfrastructure.BaasAccounts[baasAccount.Id] = baasAccount;
                }
                else
                {
                    previousInfrastructure.BaasAccounts.Add(baasAccount.Id, baasAccount);
                }
            }
        }

        /// <summary>
        /// Records the accounts in the stored snapshot and saves it. Failures are traced, not
        /// thrown, so the caller cannot tell whether the save happened.
        /// </summary>
        public void AddBaasAccounts(List<BaasAccount> baasAccounts)
        {
            lock (deltaSyncRoot)
            {
                try
                {
                    UpsertBaasAccounts(baasAccounts);
                    SaveNewInfrastructure(previousInfrastructure);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                }
            }
        }

        /// <summary>
        /// Takes the same steps as AddBaasAccounts. Both upsert by Id, so either method accepts new
        /// or existing accounts.
        /// </summary>
        public void UpdateBaasAccounts(List<BaasAccount> baasAccounts)
        {
            lock (deltaSyncRoot)
            {
                try
                {
                    UpsertBaasAccounts(baasAccounts);
                    SaveNewInfrastructure(previousInfrastructure);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                }
            }
        }

        /// <summary>
        /// Only IDs present in the stored dictionary are removed. Unknown IDs are ignored, and
        /// repeated IDs collapse through Distinct. The snapshot is saved even when nothing was
        /// removed.
        /// </summary>
        public void RemoveBaasAccounts(List<string> baasAccountIds)
        {
            lock (deltaSyncRoot)
            {
                try
                {
                    List<string> list = new List<string>();
                    foreach (string baasAccountId in baasAccountIds)
                    {
                        if (previousInfrastructure.BaasAccounts.ContainsKey(baasAccountId))
                        {
                            list.Add(baasAccountId);
                        }
                    }
                    foreach (string item in list.Distinct())
                    {
                        previousInfrastructure.BaasAccounts.Remove(item);
                    }
                    SaveNewInfrastructure(previousInfrastructure);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                }
            }
        }

        /// <summary>
        /// Compares the given snapshot against previousInfrastructure without changing it. Repeated
        /// calls therefore return the same instructions until the Add, Update or Remove methods
        /// record the accounts. changesDetected is true when at least one instruction results, and
        /// the batches have Reset false.
        /// </summary>
        public List<DatabaseInstructionCollection> ComputeDifference(BaasInfrastructure currentInfrastructure, out bool changesDetected)
        {
            lock (deltaSyncRoot)
            {
                try
                {
                    changesDetected = false;
                    List<DatabaseInstruction> list = ComputeBaasAccountDifference(previousInfrastructure.BaasAccounts, currentInfrastructure.BaasAccounts);
                    if (list.Any())
                    {
                        changesDetected = true;
                    }
                    return BatchDatabaseInstructions(list, reset: false);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                }
                // Reached only after an exception. The out parameter must be assigned again on
                // this path, and the caller receives no batches.
                changesDetected = false;
                return new List<DatabaseInstructionCollection>();
            }
        }

        /// <summary>
        /// Builds an add instruction for every account in the given snapshot and batches them with
        /// Reset true. It ignores the stored state and takes no lock. An exception gives an empty
        /// list.
        /// </summary>
        public List<DatabaseInstructionCollection> ComputeResyncDatabaseInstructionCollection(BaasInfrastructure currentInfrastructure)
        {
            try
            {
                List<DatabaseInstruction> list = new List<DatabaseInstruction>();
                foreach (KeyValuePair<string, BaasAccount> baasAccount in currentInfrastructure.BaasAccounts)
                {
                    list.Add(baasAccount.Value.ToAddDatabaseInstruction());
                }
                return BatchDatabaseInstructions(list, reset: true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
            return new List<DatabaseInstructionCollection>();
        }

        /// <summary>
        /// Keys accounts by Id and keeps the first occurrence, skipping later duplicates. Kept
        /// accounts with a blank OffsiteServerId or EntityId get the cached client or entity ID,
        /// which changes the caller's objects in place. A null Id makes the dictionary throw
        /// ArgumentNullException, which this method does not catch.
        /// </summary>
        public BaasInfrastructure GetInfrastructure(List<BaasAccount> baasAccounts)
        {
            Dictionary<string, BaasAccount> dictionary = new Dictionary<string, BaasAccount>();
            foreach (BaasAccount baasAccount in baasAccounts)
            {
                if (!dictionary.ContainsKey(baasAccount.Id))
                {
                    if (string.IsNullOrWhiteSpace(baasAccount.OffsiteServerId))
                    {
                        baasAccount.OffsiteServerId = cacheProvider.GetClientId();
                    }
                    if (string.IsNullOrWhiteSpace(baasAccount.EntityId))
                    {
                        baasAccount.EntityId = cacheProvider.GetEntityId();
                    }
                    dictionary.Add(baasAccount.Id, baasAccount);
                }
            }
            return new BaasInfrastructure
            {
                BaasAccounts = dictionary
            };
        }
    }
}
