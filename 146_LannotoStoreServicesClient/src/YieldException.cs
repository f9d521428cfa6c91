using System;
using System.Runtime.Serialization;

namespace Lannoto.Store.Services.Client
{
	/// <summary>
	/// Exception type indicating that one nested lock intentionally yields to another,
	/// and that this is not a "true" WCF error
	/// </summary>
	public class YieldException : TimeoutException
	{
		public YieldException()
		{
		}

		public YieldException(string message)
			: base(message)
		{
		}

		public YieldException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected YieldException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
