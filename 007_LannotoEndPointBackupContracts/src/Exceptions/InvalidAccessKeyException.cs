/*
 * Defines an exception for an invalid access key, whose constructors pass any message and inner
 * exception to Exception.
 */
namespace Lannoto.EndPointBackup.Contracts.Exceptions
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class InvalidAccessKeyException : Exception
	{
		public InvalidAccessKeyException()
		{
		}

		public InvalidAccessKeyException( string message ) : base( message )
		{
		}

		public InvalidAccessKeyException( string message, Exception innerException ) : base( message, innerException )
		{
		}

		/// <summary>
		/// The runtime calls this constructor when it deserializes an instance of this Serializable
		/// type.
		/// </summary>
		protected InvalidAccessKeyException( SerializationInfo serializationInfo, StreamingContext streamingContext )
		{
		}
	}
}
