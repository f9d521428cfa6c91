/*
 * Progress snapshot for a running operation. It carries byte and file counters, step counts,
 * operation codes, pause and abort permissions and customer details. Visible starts true, and the
 * other fields take their type defaults. Clone returns a new object with each field copied.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [DataContract]
    public class BaseProgressObject
    {
        [DataMember]
        public bool ShowingCurrentInBytes { get; set; }

        [DataMember]
        public long BytesPerSecond { get; set; }

        [DataMember]
        public long Current { get; set; }

        [DataMember]
        public long Total { get; set; }

        [DataMember]
        public bool ShowMarquee { get; set; }

        [DataMember]
        public string CurrentOperationCode { get; set; }

        [DataMember]
        public string CurrentSubOperationCode { get; set; }

        [DataMember]
        public int FileCurrent { get; set; }

        [DataMember]
        public int FileTotal { get; set; }

        [DataMember]
        public string CurrentFilePath { get; set; }

        [DataMember]
        public bool AllowAbort { get; set; }

        [DataMember]
        public bool AllowPause { get; set; }

        [DataMember]
        public bool CurrentlyPaused { get; set; }

        [DataMember]
        public bool GroupProgress { get; set; }

        [DataMember]
        public int CurrentStep { get; set; }

        [DataMember]
        public int TotalSteps { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string CustomerDisplayName { get; set; }

        /// <summary>
        /// The initialiser runs on construction, so a new object is visible unless a caller clears
        /// this flag.
        /// </summary>
        [DataMember]
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Copies each of the twenty properties, including ReplicationInProgress, which is declared
        /// below this method. All of them are values or strings, so the copy shares nothing
        /// mutable. A property added without a line here would come back at its default in clones.
        /// </summary>
        public BaseProgressObject Clone()
        {
            return new BaseProgressObject()
            {
                GroupProgress = this.GroupProgress,
                ShowingCurrentInBytes = this.ShowingCurrentInBytes,
                Current = this.Current,
                Total = this.Total,
                BytesPerSecond = this.BytesPerSecond,
                ShowMarquee = this.ShowMarquee,
                CurrentOperationCode = this.CurrentOperationCode,
                CurrentSubOperationCode = this.CurrentSubOperationCode,
                FileCurrent = this.FileCurrent,
                FileTotal = this.FileTotal,
                CurrentFilePath = this.CurrentFilePath,
                AllowAbort = this.AllowAbort,
                AllowPause = this.AllowPause,
                CurrentlyPaused = this.CurrentlyPaused,
                CurrentStep = this.CurrentStep,
                TotalSteps = this.TotalSteps,
                CustomerId = this.CustomerId,
                CustomerDisplayName = this.CustomerDisplayName,
                Visible = this.Visible,
                ReplicationInProgress = this.ReplicationInProgress
            };
        }
        [DataMember]
        public bool ReplicationInProgress { get; set; }
    }
}
