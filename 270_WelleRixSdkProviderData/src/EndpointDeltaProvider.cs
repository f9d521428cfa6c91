/*
 * Turns a list of endpoint agent summaries into batched add, update and delete database
 * instructions by comparing it with a previous snapshot held in the inherited
 * previousInfrastructure field. The constructor loads that snapshot, so a missing or unreadable
 * one becomes an empty EndpointInfrastructure rather than null. ComputeDifference matches
 * summaries by Id against the snapshot and batches the result with Reset false.
 * ComputeResyncDatabaseInstructionCollection ignores the snapshot, emits an add for every current
 * summary, and sets Reset true. ComputeDifference and ResetDeltaProvider both run under the
 * inherited deltaSyncRoot lock.
 */
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Sdk.Provider.Data
{
    public class EndpointDeltaProvider : DeltaProvider<EndpointInfrastructure>, IEndpointDeltaProvider
    {
        /// <summary>
        /// Maximum number of instructions that BatchDatabaseInstructions puts into one
        /// DatabaseInstructionCollection.
        /// </summary>
        private readonly int batchSize = 50;

        internal EndpointDeltaProvider(ILogProvider logProvider, IFileFolderManagerProvider fileFolderManagerProvider, ISecurityProvider securityProvider) : base(logProvider, fileFolderManagerProvider, securityProvider)
        {
            // Loading here means the first ComputeDifference call on a new instance already has a
            // baseline to compare against.
            this.LoadPreviousInfrastructure();
        }

        /// <summary>
        /// Any failure while reading the snapshot is traced and replaced by an empty
        /// EndpointInfrastructure, so this step does not throw out of the constructor.
        /// </summary>
        private void LoadPreviousInfrastructure()
        {
            try
            {
                this.previousInfrastructure = this.GetPreviousInfrastructure();
                if(this.previousInfrastructure == null)
                {
                    this.previousInfrastructure = new EndpointInfrastructure();
                }
            }
            catch(Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                this.previousInfrastructure = new EndpointInfrastructure();
            }
        }

        /// <summary>
        /// Builds one instruction per distinct Id. A current summary becomes an update when its Id
        /// is in the previous list and an add otherwise; a previous summary whose Id is absent from
        /// the current list becomes a delete. Example: previous {A,B} and current {B,C} give update
        /// B, add C and delete A. Each current item is looked up with a linear FirstOrDefault.
        /// </summary>
        private List<DatabaseInstruction> ComputeEndpointAgentSummaryDifference(List<EndpointAgentSummary> previousEndpointAgentSummaries, List<EndpointAgentSummary> currentEndpointAgentSummaries)
        {
            Dictionary<string, DatabaseInstruction> databaseInstructionsDictionary = new Dictionary<string, DatabaseInstruction>();

            foreach(EndpointAgentSummary endpointAgentSummary in currentEndpointAgentSummaries)
            {
                EndpointAgentSummary previousEndpointAgentSummary = previousEndpointAgentSummaries.FirstOrDefault(x => x.Id.Equals(endpointAgentSummary.Id));
                if(previousEndpointAgentSummary != null)
                {
                    DatabaseInstruction databaseInstruction = DeltaMapper.ToUpdateDatabaseInstruction(endpointAgentSummary, previousEndpointAgentSummary);
                    // Dictionary.Add throws on a repeated Id, so a current list holding the same
                    // Id twice fails the whole comparison; ComputeDifference then catches the
                    // exception and returns no batches.
                    databaseInstructionsDictionary.Add(endpointAgentSummary.Id, databaseInstruction);
                }
                else
                {
                    databaseInstructionsDictionary.Add(endpointAgentSummary.Id, DeltaMapper.ToAddDatabaseInstruction(endpointAgentSummary));
                }
            }

            foreach(EndpointAgentSummary endpointAgentSummary in previousEndpointAgentSummaries)
            {
                // Ids already keyed by the first loop are skipped, so a summary present in both
                // lists never also gets a delete.
                if(!databaseInstructionsDictionary.ContainsKey(endpointAgentSummary.Id))
                {
                    databaseInstructionsDictionary.Add(endpointAgentSummary.Id, DeltaMapper.ToDeleteDatabaseInstruction(endpointAgentSummary));
                }
            }

            // Adds and updates whose Values are null or empty are dropped, which removes updates
            // for unchanged summaries. Deletes are kept whatever their Values hold.
            return databaseInstructionsDictionary.Values.Where(x => (x.ActionType != ActionType.Delete && x.Values != null && x.Values.Any()) ||
                                                                    x.ActionType == ActionType.Delete).ToList();
        }

        /// <summary>
        /// Splits the list, in order, into chunks of batchSize, starting a new collection whenever
        /// the index is a multiple of it. For example, 120 instructions give collections of 50, 50
        /// and 20, and an empty list gives no collections. Every collection carries the same reset
        /// flag.
        /// </summary>
        private List<DatabaseInstructionCollection> BatchDatabaseInstructions(List<DatabaseInstruction> databaseInstructions, bool reset)
        {
            try
            {
                List<DatabaseInstructionCollection> databaseInstructionCollections = new List<DatabaseInstructionCollection>();
                for(int i = 0; i < databaseInstructions.Count; i++)
                {
                    if(i % this.batchSize == 0)
                    {
                        DatabaseInstructionCollection databaseInstructionCollection = new DatabaseInstructionCollection() { DatabaseInstructions = new List<DatabaseInstruction>(), Reset = reset };
                        databaseInstructionCollection.DatabaseInstructions.Add(databaseInstructions[i]);
                        databaseInstructionCollections.Add(databaseInstructionCollection);
                    }
                    else
                    {
                        databaseInstructionCollections[databaseInstructionCollections.Count - 1].DatabaseInstructions.Add(databaseInstructions[i]);
                    }
                }
                return databaseInstructionCollections;
            }
            catch(Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                throw;
            }
        }

        /// <summary>
        /// changesDetected is true only when at least one instruction survived the filter. On an
        /// exception the flag stays false and an empty list is returned after tracing, the same
        /// result as no change.
        /// </summary>
        public List<DatabaseInstructionCollection> ComputeDifference(EndpointInfrastructure currentInfrastructure, out bool changesDetected)
        {
            lock(deltaSyncRoot)
            {
                changesDetected = false;
                try
                {
                    // The snapshot is only read here; this method does not replace
                    // previousInfrastructure.
                    List<DatabaseInstruction> databaseInstructions = this.ComputeEndpointAgentSummaryDifference(this.previousInfrastructure.EndpointAgentSummaries, currentInfrastructure.EndpointAgentSummaries);
                    if(databaseInstructions.Any())
                    {
                        changesDetected = true;
                    }

                    return this.BatchDatabaseInstructions(databaseInstructions, false);
                }
                catch(Exception ex)
                {
                    this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                }

                return new List<DatabaseInstructionCollection>();
            }
        }

        /// <summary>
        /// Builds the resync without touching the snapshot or the lock. An exception is traced and
        /// yields an empty list.
        /// </summary>
        public List<DatabaseInstructionCollection> ComputeResyncDatabaseInstructionCollection(EndpointInfrastructure currentInfrastructure)
        {
            try
            {
                List<DatabaseInstruction> databaseInstructions = new List<DatabaseInstruction>();
                foreach(EndpointAgentSummary endpointAgentSummary in currentInfrastructure.EndpointAgentSummaries)
                {
                    databaseInstructions.Add(DeltaMapper.ToAddDatabaseInstruction(endpointAgentSummary));
                }

                return this.BatchDatabaseInstructions(databaseInstructions, true);
            }
            catch(Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
            }
            return new List<DatabaseInstructionCollection>();
        }

        /// <summary>
        /// Assigns the given list reference without copying it, so later changes to that list show
        /// through the returned infrastructure.
        /// </summary>
        public EndpointInfrastructure GetInfrastructure(List<EndpointAgentSummary> endpointAgentSummaries)
        {
            return new EndpointInfrastructure() { EndpointAgentSummaries = endpointAgentSummaries };
        }

        /// <summary>
        /// Calls DeletePreviousInfrastructure under the same lock as ComputeDifference, then makes
        /// sure previousInfrastructure is not null. If anything throws, the exception is traced and
        /// the field falls back to an empty EndpointInfrastructure.
        /// </summary>
        public void ResetDeltaProvider()
        {
            lock(deltaSyncRoot)
            {
                try
                {
                    this.DeletePreviousInfrastructure();
                    if(this.previousInfrastructure == null)
                    {
                        this.previousInfrastructure = new EndpointInfrastructure();
                    }
                }
                catch(Exception ex)
                {
                    this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                    this.previousInfrastructure = new EndpointInfrastructure();
                }
            }
        }
    }
}
