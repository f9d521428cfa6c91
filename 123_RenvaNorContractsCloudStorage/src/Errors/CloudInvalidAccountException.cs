/*
 * Exception for an invalid cloud account; it derives from CloudException, so handlers catching
 * CloudException also catch it.
 */
using System;

namespace RenvaNor.Contracts.CloudStorage.Errors
{
	public class CloudInvalidAccountException : CloudException
	{
		#region Constructors

		public CloudInvalidAccountException()
		{
		}

		public CloudInvalidAccountException(string message) : base(message)
		{
		}

		public CloudInvalidAccountException(string message, Exception inner) : base(message, inner)
		{
		}

		#endregion Constructors
	}
}
