/*
 * Compares a single physical server summary with the previous snapshot held in the inherited
 * previousInfrastructure field and turns the result into at most one add or update database
 * instruction, wrapped in batches. The constructor loads the snapshot and substitutes an empty
 * PhysicalServerInfrastructure when none comes back or reading fails. ComputeDifference and
 * ResetDeltaProvider run under the inherited deltaSyncRoot lock.
 * ComputeResyncDatabaseInstructionCollection builds an add for the current summary with Reset set,
 * without consulting the snapshot. No delete instruction is produced by any path here.
 */
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleRix.Sdk.Provider.Data
{
    internal class PhysicalServerDeltaProvider : DeltaProvider<PhysicalServerInfrastructure>, IPhysicalServerDeltaProvider
    {
        /// <summary>
        /// Each path here yields at most one instruction, so with this size the output is never
        /// more than one collection.
        /// </summary>
        private readonly int batchSize = 50;

        internal PhysicalServerDeltaProvider(ILogProvider logProvider, IFileFolderManagerProvider fileFolderManagerProvider, ISecurityProvider securityProvider) : base(logProvider, fileFolderManagerProvider, securityProvider)
        {
            this.LoadPreviousInfrastructure();
        }

        private void LoadPreviousInfrastructure()
        {
            try
            {
                // A null result or a thrown exception both end with an empty
                // PhysicalServerInfrastructure as the baseline.
                this.previousInfrastructure = this.GetPreviousInfrastructure();
                if(this.previousInfrastructure == null)
                {
                    this.previousInfrastructure = new PhysicalServerInfrastructure();
                }
            }
            catch(Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                this.previousInfrastructure = new PhysicalServerInfrastructure();
            }
        }

        /// <summary>
        /// Returns an add when there is no previous summary, nothing when both serialize to equal
        /// JSON, and otherwise one update built from the current and previous summaries.
        /// </summary>
        private List<DatabaseInstruction> ComputePhysicalServerSummaryDifference(PhysicalServerSummary previousPhysicalServerSummary, PhysicalServerSummary currentPhysicalServerSummary)
        {
            if(previousPhysicalServerSummary == null)
            {
                return new List<DatabaseInstruction>() { DeltaMapper.ToAddDatabaseInstruction(currentPhysicalServerSummary) };
            }

            // Compares whole serialized objects rather than individual properties, so a difference
            // in any serialized property counts as a change.
            var previousPhysicalServerSummaryJson = JsonConvert.SerializeObject(previousPhysicalServerSummary);
            var currentPhysicalServerSummaryJson = JsonConvert.SerializeObject(currentPhysicalServerSummary);

            // OrdinalIgnoreCase means two summaries differing only in the letter case of a string
            // value are treated as unchanged and produce no instruction.
            if(previousPhysicalServerSummaryJson.Equals(currentPhysicalServerSummaryJson, StringComparison.OrdinalIgnoreCase))
            {
                return new List<DatabaseInstruction>();
            }

            return new List<DatabaseInstruction>() { DeltaMapper.ToUpdateDatabaseInstruction(currentPhysicalServerSummary, previousPhysicalServerSummary) };
        }

        /// <summary>
        /// Starts a new collection at every index divisible by batchSize and gives each one the
        /// given reset flag. An empty input yields no collections.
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
        /// changesDetected becomes true only when an add or update was produced. On an exception it
        /// stays false and an empty list is returned after tracing. previousInfrastructure is read
        /// but not replaced.
        /// </summary>
        public List<DatabaseInstructionCollection> ComputeDifference(PhysicalServerInfrastructure currentInfrastructure, out bool changesDetected)
        {
            lock(deltaSyncRoot)
            {
                changesDetected = false;
                try
                {
                    List<DatabaseInstruction> databaseInstructions = this.ComputePhysicalServerSummaryDifference(this.previousInfrastructure.PhysicalServerSummary, currentInfrastructure.PhysicalServerSummary);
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

        public List<DatabaseInstructionCollection> ComputeResyncDatabaseInstructionCollection(PhysicalServerInfrastructure currentInfrastructure)
        {
            try
            {
                List<DatabaseInstruction> databaseInstructions = new List<DatabaseInstruction>();
                // Exactly one add is built from the current summary, so the result is a single
                // collection with Reset true. An exception is traced and yields an empty list.
                databaseInstructions.Add(DeltaMapper.ToAddDatabaseInstruction(currentInfrastructure.PhysicalServerSummary));

                return this.BatchDatabaseInstructions(databaseInstructions, true);
            }
            catch(Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
            }
            return new List<DatabaseInstructionCollection>();
        }

        /// <summary>
        /// Assigns the given summary reference to a new infrastructure object without copying it.
        /// </summary>
        public PhysicalServerInfrastructure GetInfrastructure(PhysicalServerSummary physicalServerSummary)
        {
            return new PhysicalServerInfrastructure() { PhysicalServerSummary = physicalServerSummary };
        }

        /// <summary>
        /// Calls DeletePreviousInfrastructure under the lock, then makes sure
        /// previousInfrastructure is not null. Any exception is traced and the field falls back to
        /// an empty PhysicalServerInfrastructure.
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
                        this.previousInfrastructure = new PhysicalServerInfrastructure();
                    }
                }
                catch(Exception ex)
                {
                    this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                    this.previousInfrastructure = new PhysicalServerInfrastructure();
                }
            }
        }
    }
}
