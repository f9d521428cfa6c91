/*
 * Exception raised for a missing license; it takes only a message.
 */
using System;

namespace Lannoto.Contracts.Data.Licensing
{
	public class LicenseDoesNotExistException : Exception
	{
		/// <summary>
		/// No inner exception can be passed through this constructor.
		/// </summary>
		public LicenseDoesNotExistException(string message) : base(message) { }
	}
}
