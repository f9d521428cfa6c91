/*
 * An exception for filter errors built on Win32Exception, with the native error fixed at 1359 by
 * the constructor and mirrored by ErrorCode and DecodeException. The message text is the caller's
 * own. Separately, GetMessageFromErrorCode turns some license-related codes into fixed texts.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CbFlt
{
	[Serializable()]
	public class ECBFltError : Win32Exception, IDisposable
	{
		/// <summary>
		/// Matches the code passed to the base constructor, so ErrorCode and NativeErrorCode agree.
		/// </summary>
		private int mErrorCode = 1359;
		// License keys errors
		private static string errInvalidKey = "Not valid license key";
		private static string errExpired = "Your license key is expired";
		private static string errProductID = "License key is used with not proper product";
		private static string errInvalidData = "License key missing some information";


		public ECBFltError(string Message):base(1359, Message)
		{
		}

		private void ReleaseResources()
		{
		}
		public override string ToString()
		{
			// Gives only the message, without the type name and stack trace that
			// Exception.ToString adds.
			return Message;
		}

		public int DecodeException()
		{
			return mErrorCode;
		}

		public override int ErrorCode
		{
			get
			{
				return mErrorCode;
			}
		}

		/// <summary>
		/// Add error description for API error codes that are not defined by WIN32 API
		/// </summary>
		private static string GetMessageFromErrorCode(int ErrorCode)
		{
			// Codes 7002, 7049, 7055 and 7056 get license texts. Any other code, such as 5, falls
			// back to the system message Win32Exception builds for it.
			switch (ErrorCode)
			{
				case 7002:
					return errInvalidData;
				case 7049:
					return errProductID;
				case 7055:
					return errInvalidKey;
				case 7056:
					return errExpired;
				default:
					Win32Exception wex = new Win32Exception(ErrorCode);
					return wex.Message;
			}
		}


		/// <summary>
		/// Dispose.
		/// </summary>
		/// <param name="disposing"> Is dispose pattern being applied.</param>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// ReleaseResources runs only on the disposing path.
			if (disposing)
			{
				this.ReleaseResources();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	}
}
