using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Logging;
using Fclp;
using Lannoto.Contracts.Data.Common;
using Lannoto.Resources.Strings;

namespace Lannoto.Tools.OptimizeStorageTool
{
    /// <summary>
    /// CommandLineOptions
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// The operation timeout to use
        /// </summary>
        public int OperationTimeout { get; set; }
        /// <summary>
        /// Guid of a specific realm
        /// </summary>
        public string RealmId { get; set; }
        /// <summary>
        /// The path of the backup location
        /// </summary>
        public List<string> BaseFolder { get; set; }
        /// <summary>
        /// The path of the trace file
        /// </summary>
        public string LogFilePath { get; set; }
        /// <summary>
        /// Show version information
        /// </summary>
        public bool ShowVersion { get; set; }
        /// <summary>
        /// Show the command line help
        /// </summary>
        public bool ShowHelp { get; set; }
    }
}
