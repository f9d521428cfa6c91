using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Messages
{
	[DataContract]
	public class ErrorMessageItem
	{
		#region Properties

		[DataMember]
		public bool SystemError { get; set; }
		[DataMember]
		public string ErrorCode { get; set; }

		[DataMember]
		public List<string> ErrorParameters { get; set; }

		/// <summary>
		/// This is the first exception in the list of messages - it is always called
		/// on its own and has no child elements unlike the other messages which
		/// always follow it
		/// </summary>
		[DataMember]
		public bool TopLevelItem { get; set; }

		#endregion

		#region Constructor

		/// <summary>
		/// A null parameter list becomes an empty list, so ErrorParameters is never null after
		/// construction.
		/// </summary>
		public ErrorMessageItem(string errorCode, bool systemError = false, List<string> errorParameters = null)
		{
			this.ErrorCode = errorCode;
			this.SystemError = systemError;
			this.ErrorParameters = errorParameters ?? new List<string>();
			this.TopLevelItem = false;
		}

		#endregion

		public ErrorMessageItem Clone()
		{
			return new ErrorMessageItem(this.ErrorCode, this.SystemError, this.ErrorParameters.ToList())
				{
					TopLevelItem = this.TopLevelItem
				};
		}
	}
}
