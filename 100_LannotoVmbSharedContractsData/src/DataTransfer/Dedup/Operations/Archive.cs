/*
 * Holds an archive type and weekly, monthly and yearly counts, and RenderTo writes them into a
 * property bag. Because this is a struct, reading it through a property such as
 * RetentionSettings.Archive yields a copy, so a change must assign a whole new Archive back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public struct Archive : IRenderableAsProperties
    {
        [DataMember]
        public ArchiveType ArchiveType { get; set; }

        private int _weekly;

        [DataMember]
        public int Weekly
        {
            get => _weekly;
            // Only Weekly rejects negative values, and zero is accepted.
            set
            {
                if(value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value), "Value must be positive.");
                _weekly = value;
            }
        }

        [DataMember]
        public int Monthly { get; set; }

        [DataMember]
        public int Yearly { get; set; }

        #region Rendering

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(ArchiveType)] = ArchiveType;
            props[nameof(Yearly)] = Yearly;
            props[nameof(Monthly)] = Monthly;
            props[nameof(Weekly)] = Weekly;
        }

        #endregion
    }
}
