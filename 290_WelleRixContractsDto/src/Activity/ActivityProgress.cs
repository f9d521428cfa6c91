/*
 * Holds one progress snapshot for an activity: byte or item counts, transfer rate, current file,
 * step counters, and flags that say whether the display may abort, pause or show a marquee. Clone
 * builds a separate instance from the current values, so later changes to one do not show in the
 * other.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Activity
{
    [Serializable]
    [DataContract]
    public class ActivityProgress
    {
        /// <summary>
        /// Visible starts true, so a newly built progress shows unless a caller clears it.
        /// </summary>
        public ActivityProgress()
        {
            Visible = true;
        }

        #region Properties
        [DataMember]
        public bool Visible { get; set; }

        [DataMember]
        public bool ShowingCurrentInBytes { get; set; }

        /// <summary>
        /// Current, Total and BytesPerSecond are long, so values past int's 2,147,483,647 limit
        /// fit, unlike the int FileCurrent and FileTotal below.
        /// </summary>
        [DataMember]
        public long Current { get; set; }

        [DataMember]
        public long Total { get; set; }

        [DataMember]
        public long BytesPerSecond { get; set; }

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
        public bool AllowPause { get; set;  }

        [DataMember]
        public bool CurrentlyPaused { get; set;  }

        [DataMember]
        public bool GroupProgress { get; set;  }

        [DataMember]
        public int CurrentStep { get; set;  }

        [DataMember]
        public int TotalSteps { get; set;  }

        /// <summary>
        /// Copies values through an object initializer; every copied member is a bool, long, int or
        /// immutable string, so the copy shares no mutable state with the source.
        /// </summary>
        public ActivityProgress Clone()
        {
            return new ActivityProgress
            {
                GroupProgress = GroupProgress,
                ShowingCurrentInBytes = ShowingCurrentInBytes,
                Current = Current,
                Total = Total,
                BytesPerSecond = BytesPerSecond,
                ShowMarquee = ShowMarquee,
                CurrentOperationCode = CurrentOperationCode,
                CurrentSubOperationCode = CurrentSubOperationCode,
                FileCurrent = FileCurrent,
                FileTotal = FileTotal,
                CurrentFilePath = CurrentFilePath,
                AllowAbort = AllowAbort,
                AllowPause = AllowPause,
                CurrentlyPaused = CurrentlyPaused,
                CurrentStep = CurrentStep,
                TotalSteps = TotalSteps
            };
        }
        #endregion
    }
}
