/*
 * String constants for error codes, grouped in nested classes by the component that raises them,
 * each value spelled exactly like its constant's name.
 */
namespace Lannoto.Contracts.Data.Errors
{
    /// <summary>
    /// The product's error codes, by the component that raises them; each code is the key the
    /// user interface looks its text up by.
    /// </summary>
    public static class LannotoAppErrors
    {
        /// <summary>
        /// Codes raised by the agent service; the numbers in the names are not contiguous, so each
        /// value is spelled out rather than derived.
        /// </summary>
        public static class AgentServiceConstants
        {
            /// <summary>
            /// Being const, each value is copied into any assembly that uses it when that assembly
            /// is compiled, so changing a value takes effect there only after it is rebuilt.
            /// </summary>
            public const string ALTERR_AGENTSERVICE_030 = "ALTERR_AGENTSERVICE_030";
            public const string ALTERR_AGENTSERVICE_159 = "ALTERR_AGENTSERVICE_159";
            public const string ALTERR_AGENTSERVICE_339 = "ALTERR_AGENTSERVICE_339";
            public const string ALTERR_AGENTSERVICE_452 = "ALTERR_AGENTSERVICE_452";
            public const string ALTERR_AGENTSERVICE_453 = "ALTERR_AGENTSERVICE_453";
            public const string ALTERR_AGENTSERVICE_456 = "ALTERR_AGENTSERVICE_456";
            public const string ALTERR_AGENTSERVICE_457 = "ALTERR_AGENTSERVICE_457";
            public const string ALTERR_AGENTSERVICE_470 = "ALTERR_AGENTSERVICE_470";
            public const string ALTERR_AGENTSERVICE_547 = "ALTERR_AGENTSERVICE_547";
            public const string ALTERR_AGENTSERVICE_551 = "ALTERR_AGENTSERVICE_551";
            public const string ALTERR_AGENTSERVICE_553 = "ALTERR_AGENTSERVICE_553";
            public const string ALTERR_AGENTSERVICE_579 = "ALTERR_AGENTSERVICE_579";
            public const string ALTERR_AGENTSERVICE_599 = "ALTERR_AGENTSERVICE_599";
            public const string ALTERR_AGENTSERVICE_605 = "ALTERR_AGENTSERVICE_605";
        }
    }
}
