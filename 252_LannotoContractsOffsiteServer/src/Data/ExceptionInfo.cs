/*
 * Serializable error description that can nest inner errors and write itself into log text.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    [DataContract]
    public class ExceptionInfo : ILoggable
    {
        [DataMember]
        public string Type;

        [DataMember]
        public string Message;

        [DataMember]
        public string Translation;

        [DataMember]
        public string Solution;

        [DataMember]
        public string Url;

        [DataMember]
        public bool TechnicalSupport;

        [DataMember]
        public bool Show;

        [DataMember]
        public IList<ExceptionInfo> InnerExceptions;

        /// <summary>
        /// Writes each field as a tab-indented line with aligned labels, then recurses into the
        /// inner entries in list order. The whole tree is flattened at one indentation level, with
        /// no separator between entries. A null InnerExceptions list ends the recursion at that
        /// level.
        /// </summary>
        public virtual void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tType:              " + this.Type);
            builder.AppendLine("\tMessage:           " + this.Message);
            builder.AppendLine("\tTranslation:       " + this.Translation);
            builder.AppendLine("\tSolution:          " + this.Solution);
            builder.AppendLine("\tURL:               " + this.Url);
            builder.AppendLine(string.Format("\tTechnicalSupport:  {0}", TechnicalSupport));
            builder.AppendLine(string.Format("\tShow:              {0}", Show));
            if (this.InnerExceptions != null)
            {
                foreach (ExceptionInfo info in this.InnerExceptions)
                {
                    // Null entries in the list are skipped rather than stopping the walk.
                    info?.LogTo(builder);
                }
            }
        }
    }
}
