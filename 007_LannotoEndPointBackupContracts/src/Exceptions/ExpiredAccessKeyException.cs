/*
 * Defines an exception for an expired access key, whose constructors pass any message and inner
 * exception to Exception.
 */
namespace Lannoto.EndPointBackup.Contracts.Exceptions
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class ExpiredAccessKeyException : Exception
	{
		public ExpiredAccessKeyException()
		{
		}

		public ExpiredAccessKeyException( string message ) : base( message )
		{
		}

		public ExpiredAccessKeyException( string message, Exception innerException ) : base( message, innerException )
		{
		}

		/// <summary>
		/// The runtime calls this constructor when it deserializes an instance of this Serializable
		/// type.
		/// </summary>
		protected ExpiredAccessKeyException( SerializationInfo serializationInfo, StreamingContext streamingContext )
		{ }
	}
}
