/*
 * Flattens a serializable exception description, including nested inner exceptions, into a
 * property dictionary for tracing.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Obs.SharedContracts.Data
{
	[DataContract]
    public class ExceptionInfo : IRenderableAsProperties
	{

		[DataMember]
		public bool ContainsErrorInfo;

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
        /// Uses Add, so a dictionary that already holds any of these keys, such as "Type", makes
        /// the call throw. Pass a fresh dictionary.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
	        props.Add("Type", Type);
	        props.Add("Message", Message);
	        props.Add("Translation", Translation);
	        props.Add("Solution", Solution);
	        props.Add("Url", Url);
	        props.Add("TechnicalSupport", TechnicalSupport);
	        props.Add("Show", Show);
	        props.Add("ContainsErrorInfo", ContainsErrorInfo);
	        if (InnerExceptions != null)
	        {
		        int count = 0;
		        foreach (var ie in InnerExceptions)
		        {
			        ++count;
			        // Numbering starts at 1, so two inner exceptions become InnerException1 and
			        // InnerException2. Each is stored as the ExceptionInfo object itself, not
			        // flattened, and null entries are still counted.
			        props.Add($"InnerException{count}", ie);
		        }
	        }
        }
    }
}
