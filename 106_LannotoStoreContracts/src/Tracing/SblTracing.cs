namespace Lannoto.Store.Contracts.Tracing
{
    /// <summary>
    /// This class describes the tracing markers along the functional lines of the Store Backend Library. Every tracing
    /// system includes a builder for rendering data into a more readable string.
    /// </summary>
    public static class SblTracing
    {
        /// <summary>
        /// Key under which trait data is stored in trace records.
        /// </summary>
        public const string TraitsKey = "Traits";
    }
}
