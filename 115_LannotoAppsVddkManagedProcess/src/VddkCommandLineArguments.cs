/*
 * Holds the values bound from the command line and exposes them as named properties for tracing.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.BackupAgents;
using System.Collections.Generic;

namespace Lannoto.Apps.VddkManagedProcess
{
    internal class VddkCommandLineArguments : IRenderableAsProperties
    {
        public string EndPointIdentifier { get; set; }
        public int ProcessId { get; set; }
        public bool ShowHelp { get; set; }
        public int VddkMajor { get; set; }
        public int VddkMinor { get; set; }
        public string VddkLogFileName { get; set; }
        public string LogFileName { get; set; }
        public BackupAgentNodes ServiceNode { get; set; }

        /// <summary>
        /// Copies every bound value except ShowHelp under its own property name; VddkManagedProcess
        /// traces this object as Arguments.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["EndPointIdentifier"] = EndPointIdentifier;
            props["ProcessId"] = ProcessId;
            props["VddkMajor"] = VddkMajor;
            props["VddkMinor"] = VddkMinor;
            props["VddkLogFileName"] = VddkLogFileName;
            props["LogFileName"] = LogFileName;
            props["ServiceNode"] = ServiceNode;
        }
    }
}
