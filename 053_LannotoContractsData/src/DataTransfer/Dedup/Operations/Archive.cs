/*
 * Archive retention counts for weekly, monthly and yearly copies, plus an archive type. It is a
 * serializable struct that can write itself into a property dictionary for the tracing formatters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Lannoto.Contracts.Data.DataTransfer.Dedup.Versions;
using Lannoto.Common.Tracing.Formatters;


namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public struct Archive : IRenderableAsProperties
    {
        private int _weekly;

        [DataMember]
        public ArchiveType ArchiveType { get; set; }

        [DataMember]
        public int Weekly
        {
            get
            {
                return _weekly;
            }
            set
            {
                // Only negatives are rejected, and only for Weekly; zero is accepted, and Monthly
                // and Yearly have no check at all.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value", "Value must be positive.");
                }

                _weekly = value;
            }
        }

        [DataMember]
        public int Monthly { get; set; }

        [DataMember]
        public int Yearly { get; set; }

        /// <summary>
        /// Uses Add, so the dictionary must not already contain any of these four names, or an
        /// ArgumentException is thrown.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(ArchiveType), ArchiveType);
            props.Add(nameof(Weekly), Weekly);
            props.Add(nameof(Monthly), Monthly);
            props.Add(nameof(Yearly), Yearly);
        }
    }
}
