/*
 * Carries table-level data changes. Each DatabaseInstruction names an action, a table, key columns
 * and values. DatabaseInstructionCollection batches a list of them with a Reset flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Infrastructure
{
    [DataContract]
    public class DatabaseInstruction
    {
        [DataMember]
        public ActionType ActionType { get; set; }

        [DataMember]
        public string Table { get; set; }

        [DataMember]
        public List<string> PrimaryKeys { get; set; }

        /// <summary>
        /// This is a list of pairs rather than a dictionary, so order is kept and repeated keys are
        /// not rejected. Every value travels as a string.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, string>> Values { get; set; }
    }

    [DataContract]
    public class DatabaseInstructionCollection
    {
        [DataMember]
        public bool Reset { get; set; }

        [DataMember]
        public List<DatabaseInstruction> DatabaseInstructions { get; set; }
    }
}
