/*
 * Builds an in-memory snapshot of named tables and their rows, each row identified by a list of
 * primary-key strings, and serializes it to JSON. Compare diffs two such snapshots into delete,
 * create and update instructions. It treats previousData as the portal side and currentData as the
 * agent side, and it matches tables by name and rows by primary-key sequence. Callers call
 * AddTable and then AddRow for that table's rows, because AddRow always attaches to the most
 * recently added table. Failures surface as exceptions that carry error-code strings, and the
 * details are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using Newtonsoft.Json;

namespace Lannoto.Providers.MspClient
{
    public class MspDatabaseBuilder : IMspDatabaseBuilder
    {
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Order matters: AddRow writes to the last entry. The DatabaseData property returns this
        /// same list, so changes a caller makes to it change the builder's state.
        /// </summary>
        private readonly List<DatabaseData> databaseDataList = new List<DatabaseData>();

        public MspDatabaseBuilder(IProviderFactory providerFactory, ILogProvider logProvider)
        {
            // providerFactory is required; the constructor throws before any field is set.
            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }

            if (logProvider == null)
            {
                this.logProvider = new BlankLogProvider();
            }

            this.providerFactory = providerFactory;
            // The stored logger always comes from the factory's DefaultLogger; Log checks it for
            // null before each use.
            this.logProvider = providerFactory.DefaultLogger;
        }

        /// <summary>
        /// Serializes the current list again on every read, using default Newtonsoft settings.
        /// </summary>
        public string SerializedDatabaseData => JsonConvert.SerializeObject(databaseDataList);

        public List<DatabaseData> DatabaseData => databaseDataList;

        public void AddTable(string name)
        {
            databaseDataList.Add(new DatabaseData()
            {
                TableName = name
            });
        }

        /// <summary>
        /// Appends a row to the most recently added table. It throws ALTERR_MSPDATABASEBUILDER_003
        /// if no table has been added yet.
        /// </summary>
        public void AddRow(List<string> primaryKeys, List<KeyValuePair<string, string>> row)
        {
            DatabaseData latestTable = databaseDataList.LastOrDefault();
            if (latestTable == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"No parent table was found in the list");
                throw new Exception("ALTERR_MSPDATABASEBUILDER_003");
            }

            latestTable.TableRows.Add(new TableRow()
            {
                PrimaryKeys = primaryKeys,
                TableFields = row
            });
        }

        /// <summary>
        /// Produces every delete instruction first, then creates and updates. A null previousData
        /// counts as an empty portal and sets Reset, so every current row becomes a Create. An
        /// empty, non-null previousData also yields only creates, but Reset stays false. Any
        /// exception is logged and rethrown as ALTERR_MSPDATABASEBUILDER_002 with the original as
        /// its inner exception.
        /// </summary>
        public DatabaseInstructionCollection Compare(List<DatabaseData> currentData,
            List<DatabaseData> previousData = null)
        {
            try
            {
                DatabaseInstructionCollection collection = new DatabaseInstructionCollection();
                List<DatabaseInstruction> instructions = new List<DatabaseInstruction>();

                if (previousData == null)
                {
                    previousData = new List<DatabaseData>();
                    collection.Reset = true;
                }

                // First pass: a previous row becomes a Delete when its table is missing from
                // currentData or its key sequence is absent there. currentData must be non-null
                // here, otherwise the lookup throws and the error is rethrown as code 002.
                if (previousData.Any())
                {
                    foreach (var portalDatum in previousData)
                    {
                        DatabaseData agentDatum = currentData.FirstOrDefault(x => x.TableName == portalDatum.TableName);
                        if (agentDatum != null)
                        {
                            foreach (TableRow tableRow in portalDatum.TableRows)
                            {
                                // SequenceEqual is order-sensitive, so keys ["1","2"] and
                                // ["2","1"] count as different rows.
                                if (agentDatum.TableRows.FirstOrDefault(x =>
                                        x.PrimaryKeys.SequenceEqual(tableRow.PrimaryKeys)) == null)
                                {
                                    instructions.Add(new DatabaseInstruction()
                                    {
                                        Table = portalDatum.TableName,
                                        ActionType = ActionType.Delete,
                                        PrimaryKeys = tableRow.PrimaryKeys
                                    });
                                }
                            }
                        }
                        else
                        {
                            foreach (TableRow tableRow in portalDatum.TableRows)
                            {
                                instructions.Add(new DatabaseInstruction()
                                {
                                    Table = portalDatum.TableName,
                                    ActionType = ActionType.Delete,
                                    PrimaryKeys = tableRow.PrimaryKeys
                                });
                            }
                        }
                    }
                }

                if (currentData != null && currentData.Any())
                {
                    foreach (var agentDatum in currentData)
                    {
                        // A table absent from previousData has all its rows created. Create
                        // instructions carry field values but no PrimaryKeys.
                        if (!previousData.Any() || previousData.FirstOrDefault(x => x.TableName == agentDatum.TableName) == null)
                        {
                            foreach (TableRow tableRow in agentDatum.TableRows)
                            {
                                instructions.Add(new DatabaseInstruction()
                                {
                                    ActionType = ActionType.Create,
                                    Table = agentDatum.TableName,
                                    Values = tableRow.TableFields
                                });
                            }
                        }
                        else
                        {
                            var portalDatum =
                                previousData.FirstOrDefault(x => x.TableName == agentDatum.TableName);

                            if (portalDatum != null)
                            {
                                foreach (TableRow tableRow in agentDatum.TableRows)
                                {
                                    // A row found on both sides becomes an Update holding only the
                                    // changed fields. For example, previous {Name=a, Size=1}
                                    // against current {Name=a, Size=2} gives Values [Size=2].
                                    var portalTablerow = portalDatum.TableRows.FirstOrDefault(x =>
                                        x.PrimaryKeys.SequenceEqual(tableRow.PrimaryKeys));
                                    if (portalTablerow == null)
                                    {
                                        instructions.Add(new DatabaseInstruction()
                                        {
                                            Table = agentDatum.TableName,
                                            ActionType = ActionType.Create,
                                            Values = tableRow.TableFields
                                        });
                                    }
                                    else
                                    {
                                        var databaseInstruction = new DatabaseInstruction()
                                        {
                                            ActionType = ActionType.Update,
                                            Table = agentDatum.TableName,
                                            PrimaryKeys = tableRow.PrimaryKeys,
                                            Values = new List<KeyValuePair<string, string>>()
                                        };
                                        foreach (var rowField in tableRow.TableFields)
                                        {
                                            // FirstOrDefault on a KeyValuePair returns a default
                                            // pair with a null key when nothing matches. A current
                                            // field missing from the portal row therefore triggers
                                            // the 001 error. Fields present only in the portal row
                                            // are ignored.
                                            var portalField = portalTablerow.TableFields.FirstOrDefault(x =>
                                                x.Key == rowField.Key);
                                            if (String.IsNullOrEmpty(portalField.Key))
                                            {
                                                Log(MethodBase.GetCurrentMethod().Name,
                                                    "A Matching field for a row was not found. Comparison failed");
                                                throw new Exception("ALTERR_MSPDATABASEBUILDER_001");
                                            }

                                            // Ordinal string comparison, so null and "" count as a
                                            // change.
                                            if (rowField.Value != portalField.Value)
                                            {
                                                databaseInstruction.Values.Add(
                                                    new KeyValuePair<string, string>(rowField.Key, rowField.Value));
                                            }
                                        }

                                        // An Update is added only when at least one field differs;
                                        // identical rows produce nothing.
                                        if (databaseInstruction.Values != null && databaseInstruction.Values.Any())
                                        {
                                            instructions.Add(databaseInstruction);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                collection.DatabaseInstructions = instructions;

                return collection;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "An exception has occured while comparing the agent and portal databases", ex);
                // Codes 001 and 003 raised inside this method reach callers wrapped as 002.
                throw new Exception("ALTERR_MSPDATABASEBUILDER_002", ex);
            }
        }

        /// <summary>
        /// Writes a trace entry labelled with the runtime type name and the given method name, and
        /// does nothing when no logger is set.
        /// </summary>
        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text, ex);
            }

            //If application is run as console application, re-use Log information to show progress
            if (Environment.UserInteractive)
            {
                // Only the message text goes to the console; the exception stays in the trace.
                Console.WriteLine(text);
            }
        }
    }
}
