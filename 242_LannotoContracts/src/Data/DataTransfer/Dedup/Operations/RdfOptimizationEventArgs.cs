/*
 * Event data for RDF optimization progress: the stage, processed and total units, files remaining,
 * the current RDF, its size and an optional message, all fixed at construction. ProgressString
 * turns these into a status line whose shape depends on the stage. Both progress flags depend on
 * TotalUnits being positive.
 */
using System;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class RdfOptimizationEventArgs : EventArgs {
        public readonly OperationType Operation;
        public readonly long ProcessedUnits;
        public readonly long TotalUnits;

        public readonly int RawDataFilesRemaining;
        public readonly int CurrentRDF;
        public readonly long RDFSize;

        public readonly string Message;

        public bool IsProgressAvailable => TotalUnits > 0;
        /// <summary>
        /// With TotalUnits at 0 progress is unknown, so the operation counts as not complete even
        /// when ProcessedUnits is also 0.
        /// </summary>
        public bool IsOperationComplete => IsProgressAvailable ? ProcessedUnits >= TotalUnits : false;
        
        public enum OperationType: byte {
            ChoosingRdf = 0,
            CreatingInstructionList = 1,
            Optimizing = 2,
            Completed = 3,
            /// <summary>
            /// Generating, Scheduling and Shrinking take the values 4, 5 and 6, and ProgressString
            /// returns an empty string for them.
            /// </summary>
            Generating,
            Scheduling,
            Shrinking,
        }

        public RdfOptimizationEventArgs(OperationType operation, long processedUnits = 0, long totalUnits = 0, int rawDataFilesRemaining = 0, int currentRDF = 0, long rdfSize = 0, string message = null) : base() {
            this.Operation = operation;
            this.TotalUnits = totalUnits;
            this.ProcessedUnits = processedUnits;
            this.RawDataFilesRemaining = rawDataFilesRemaining;
            this.CurrentRDF = currentRDF;
            this.RDFSize = rdfSize;
            this.Message = message;
        }

        public override string ToString() {
            return string.Format("Operation: {0}, Processed units: {1}, Total units: {2}", 
                Operation, ProcessedUnits, TotalUnits);
        }

        public string ProgressString {
            get {
                switch (this.Operation) {

                    case OperationType.ChoosingRdf: return "Initializing...";
                    case OperationType.CreatingInstructionList:
                        StringBuilder sb = new StringBuilder($"Files remaining: {RawDataFilesRemaining} - Optimizing RDF {CurrentRDF}");
                        if (Message != null) {
                            sb.Append(" - ").Append(Message);
                        }
                        // The percentage is appended only when a total is known. For example, 250
                        // of 1000 units formats with P3 as 25.000 %, with separators that follow
                        // the current culture.
                        if (TotalUnits > 0) {
                            sb.Append( " - " ).AppendFormat("{0:P3}", IsProgressAvailable ? (double)this.ProcessedUnits / this.TotalUnits : 0.0d);
                        }
                        return sb.ToString();
                    // Unlike the previous stage, this line always shows a percentage, which reads
                    // 0 when no total is known.
                    case OperationType.Optimizing: return $"Files remaining: {RawDataFilesRemaining} - Optimizing RDF {CurrentRDF} Step 2 - Progress: "+String.Format( "{0:P3}", IsProgressAvailable ? (double)this.ProcessedUnits / this.TotalUnits : 0.0d);
                    // In this stage TotalUnits holds the freed space and RDFSize holds the new
                    // size, instead of progress counts.
                    case OperationType.Completed: return $"Files remaining: {RawDataFilesRemaining} - Optimized RDF {CurrentRDF} - Freed Space: {TotalUnits} - New size: {RDFSize}";
                        
                }
                return String.Empty;
            }
        }
    }
}
