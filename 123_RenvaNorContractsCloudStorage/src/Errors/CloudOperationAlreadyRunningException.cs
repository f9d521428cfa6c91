/*
 * Signals that an operation could not start because another one is running, carrying the reason as
 * an enum value.
 */
using RenvaNor.Contracts.CloudStorage.Data;
using System;

namespace RenvaNor.Contracts.CloudStorage.Errors
{
	/// <summary>
	/// Derives from Exception rather than CloudException, so a CloudException handler does not
	/// catch it.
	/// </summary>
	public class CloudOperationAlreadyRunningException : Exception
	{
		#region Properties

		/// <summary>
		/// Set only by the constructors.
		/// </summary>
		public CloudEnums.OperationAlreadyRunningReason Reason { get; private set; }

		#endregion Properties

		#region Constructors

		public CloudOperationAlreadyRunningException(string message, CloudEnums.OperationAlreadyRunningReason reason) : base(message)
		{
			this.Reason = reason;
		}

		public CloudOperationAlreadyRunningException(string message, CloudEnums.OperationAlreadyRunningReason reason, Exception inner) : base(message, inner)
		{
			this.Reason = reason;
		}

		#endregion Constructors		
	}
}
