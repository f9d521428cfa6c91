namespace Lannoto.Tools.OptimizeStorageTool
{
    /// <summary>
    /// The process exit codes of the tool, returned from Main.
    /// </summary>
    public enum OptimizeExitCodes
    {
        /// <summary>The optimization ran (or help/version was shown).</summary>
        SUCCESS = 0,

        /// <summary>The command line could not be parsed, a required option was missing or the realm is not a Guid.</summary>
        COMMAND_SYNTAX_ERROR = 1,

        /// <summary>The optimization failed.</summary>
        PROGRAM_EXECUTION_FAILED = 2
    }
}
