/*
 * Serializable settings that implement both IReportSettings and IReporterBuilderSettings, so one
 * object can serve either interface; boolean flags select the groups to include, alongside an
 * exclude list and a package file name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Interfaces.ErrorReport;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class ReportSettings : IReportSettings, IReporterBuilderSettings
    {
        [DataMember]
        public bool IncludeSystemInfo { get; set; }

        [DataMember]
        public bool IncludeTroubleshooterScripts { get; set; }

        [DataMember]
        public bool IncludeTransferTemp { get; set; }

        [DataMember]
        public bool IncludeTempAbs { get; set; }

        [DataMember]
        public bool IncludeTempFlr { get; set; }

        [DataMember]
        public bool IncludeTemp { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null unless it is assigned or filled during
        /// deserialization.
        /// </summary>
        [DataMember]
        public List<string> Excludes { get; set; }

        [DataMember]
        public string PackageFileName { get; set; }
    }
}
