/*
 * Signals a reset condition, carrying a CloudEnums.ResetReason that is set once by the
 * constructors.
 */
using RenvaNor.Contracts.CloudStorage.Data;
using System;

namespace RenvaNor.Contracts.CloudStorage.Errors
{
	/// <summary>
	/// Derives straight from Exception, so CloudException handlers do not catch it.
	/// </summary>
	public class CloudResetException : Exception
	{
		#region Properties

		public CloudEnums.ResetReason Reason { get; private set; }

		#endregion Properties

		#region Constructors

		public CloudResetException(string message, CloudEnums.ResetReason reason) : base(message)
		{
			this.Reason = reason;
		}

		public CloudResetException(string message, CloudEnums.ResetReason reason, Exception inner) : base(message, inner)
		{
			this.Reason = reason;
		}

		#endregion Constructors
	}
}
