/*
 * Base for the offsite service responses. It carries an error code, message, details and an
 * optional ExceptionInfo. ThrowIfError turns a failed response into an exception on the calling
 * side.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Obs.SharedContracts.Data;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class BaseResponse : IRenderableAsProperties
	{
		#region Properties

		[DataMember]
		public string ErrorCode { get; set; }

		[DataMember]
		public string ErrorMessage { get; set; }

		[DataMember]
		public string ErrorAdditionalDetails { get; set; }

		[DataMember]
		public ExceptionInfo ExceptionInfo { get; set; }

		/// <summary>
		/// A response counts as successful only when it has no ExceptionInfo and a null or empty
		/// ErrorCode.
		/// </summary>
		public bool Success => ExceptionInfo == null && string.IsNullOrEmpty(ErrorCode);

		#endregion Properties

		#region Methods

		public void ThrowIfError()
		{
			if (Success) return;

			Tracer.Fatal("Error", this, this, "ThrowIfError");

			// A LannotoError is thrown only when ExceptionInfo is flagged as holding error info.
			// It uses Translation as the fixed error's message and ExceptionInfo.Message as the
			// ErrorInfo's first argument. Otherwise a plain Exception carrying ErrorCode as its
			// message is thrown.
			if (ExceptionInfo != null && ExceptionInfo.ContainsErrorInfo)
			{
				var error = new FixedErrorInfo
				{
					Message = ExceptionInfo.Translation,
					Solution = ExceptionInfo.Solution,
					Show = ExceptionInfo.Show,
					Url = ExceptionInfo.Url,
					TechSupportEnabled = ExceptionInfo.TechnicalSupport
				};
				throw new LannotoError(new ErrorInfo(ExceptionInfo.Message, error));
			}
		
			throw new Exception(ErrorCode);
		}
		public virtual void RenderTo(IDictionary<string, object> props)
		{
			props.Add("ErrorCode", ErrorCode);
			props.Add("ErrorMessage", ErrorMessage);
			props.Add("ErrorAdditionalDetails", ErrorAdditionalDetails);
			props.Add("ExceptionInfo", ExceptionInfo);
		}
		#endregion Methods

		#region Constructor

		public BaseResponse(Exception ex)
		{
			// For an AggregateException the code is the inner exception's message, so an aggregate
			// wrapping TimeoutException("x") yields "x". A null ex leaves ErrorCode null.
			if (ex != null && ex is AggregateException)
			{
				ErrorCode = (ex.InnerException != null) ? ex.InnerException.Message : null;
			}
			else
			{
				ErrorCode = (ex != null) ? ex.Message : null;
			}
		}

		public BaseResponse() { }

		#endregion Constructor
	}
}
