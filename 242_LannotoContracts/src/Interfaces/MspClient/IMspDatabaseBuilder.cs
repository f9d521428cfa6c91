/*
 * Declares a builder that gathers named tables and keyed rows, exposes them as a list and a
 * string, and compares two DatabaseData lists into a DatabaseInstructionCollection.
 */
using System.Collections.Generic;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using Lannoto.Contracts.Data.MspClient;

namespace Lannoto.Contracts.Interfaces.MspClient
{
    public interface IMspDatabaseBuilder
    {
        string SerializedDatabaseData { get; }
        List<DatabaseData> DatabaseData { get; }
        void AddTable(string name);
        void AddRow(List<string> primaryKeys, List<KeyValuePair<string, string>> row);
        DatabaseInstructionCollection Compare(List<DatabaseData> currentData, List<DatabaseData> previousData = null);
    }
}
