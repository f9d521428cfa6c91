/*
 * Base exception for cloud storage failures, offering the three standard Exception constructors.
 */
using System;

namespace RenvaNor.Contracts.CloudStorage.Errors
{
	public class CloudException : Exception
	{
		#region Constructors

		public CloudException()
		{
		}

		public CloudException(string message) : base(message)
		{
		}

		public CloudException(string message, Exception inner) : base(message, inner)
		{
		}

		#endregion Constructors
	}
}
