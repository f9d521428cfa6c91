/*
 * Carries the settings for one RDF analysis run as a data contract and writes them to a log
 * builder. The constructor fills in defaults. LogTo prints each setting on a tab-indented line,
 * then either a note that all VMs are selected or each selector in turn under its index.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    [DataContract]
    public class AnalyzeRdfParameters : ILoggable
    {
        [DataMember]
        public string RealmFolder { get; set; }

        [DataMember]
        public DataVerificationMode Mode { get; set; }
        
        [DataMember]
        public TimeSpan CutoffInterval { get; set; }
        
        [DataMember]
        public IEnumerable<VmSelector> VmSelectors { get; set; }
        
        [DataMember]
        public int StartFromRawDataFileId { get; set; }
        
        [DataMember]
        public long StartFromRawDataFileOffset { get; set; }
        
        [DataMember]
        public long TotalRealmRdfSizeInBytes { get; set; }
        
        [DataMember]
        public bool SkipFreeSpaceCheck { get; set; }

        [DataMember]
        public long BlackBlockMax { get; set; }

        /// <summary>
        /// These defaults apply to instances built with new. StartFromRawDataFileId starts at 1
        /// rather than 0, CutoffInterval is TimeSpan.MaxValue and BlackBlockMax is one million.
        /// StartFromRawDataFileOffset and TotalRealmRdfSizeInBytes stay 0.
        /// </summary>
        public AnalyzeRdfParameters() : base() {
            Mode = DataVerificationMode.CheckBlockTreatedChecksum;
            CutoffInterval = TimeSpan.MaxValue;
            StartFromRawDataFileId = 1;
            BlackBlockMax = 1000000;
        }

        public void LogTo(StringBuilder builder) {
            builder.AppendLine("\tRealmFolder:                    " + RealmFolder);
            builder.AppendLine("\tMode:                           " + Mode);
            builder.AppendLine("\tCutoffInterval:                 " + CutoffInterval);
            builder.AppendLine("\tStartFromRawDataFileId:         " + StartFromRawDataFileId);
            builder.AppendLine("\tStartFromRawDataFileOffset:     " + StartFromRawDataFileOffset);
            builder.AppendLine("\tTotalRealmRdfSizeInBytes:       " + TotalRealmRdfSizeInBytes);
            builder.AppendLine("\tSkipFreeSpaceCheck:             " + SkipFreeSpaceCheck);
            // This value is logged under the label DataVerificationBlackBlockMax, not under the
            // property name.
            builder.AppendLine("\tDataVerificationBlackBlockMax:  " + BlackBlockMax);
            // A null VmSelectors logs as All VMs and ends the output. An empty sequence instead
            // logs a count of 0 and no selectors.
            if (VmSelectors == null) {
                builder.AppendLine("\tVmSelectors:                    All VMs");
                return;
            }
            // Count() and the loop below each enumerate VmSelectors, so a lazy sequence is walked
            // twice.
            builder.AppendLine(string.Format("\t{0} VmSelectors:",VmSelectors.Count()));
            int i = 0;
            foreach (VmSelector selector in VmSelectors) {
                builder.AppendLine(string.Format("\tVmSelector {0}",i));
                selector.LogTo(builder);
                ++i;
            }
        }
    }
}
