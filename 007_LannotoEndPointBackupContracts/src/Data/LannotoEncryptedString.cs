/*
 * Wraps a string that is serialized as its only data contract member and converts implicitly to
 * and from string. EncryptString returns the provider's protected form without changing the held
 * value. DecryptString replaces the held value with the provider's unprotected form of the given
 * text.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{

	using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
	using System.Runtime.Serialization;

	[DataContract]
	public class LannotoEncryptedString
	{
		[DataMember]
		protected string value;
		public LannotoEncryptedString( string value )
		{
			this.value= value;
		}

		public static implicit operator string( LannotoEncryptedString encryptString )
		{
			// A null wrapper converts to a null string rather than throwing.
			if( encryptString == null )
			{
				return null;
			}

			return encryptString.value;
		}

		public static implicit operator LannotoEncryptedString( string encryptString )
		{
			return new LannotoEncryptedString( encryptString );
		}

		public string EncryptString( ICryptographyProvider cryptographyProvider )
		{
			return cryptographyProvider.ProtectString( value );
		}

		public void DecryptString( ICryptographyProvider cryptographyProvider, string encryptedString )
		{
			value= cryptographyProvider.UnProtectString( encryptedString );
		}

		public bool IsSame( string value )
		{
			return this.value == value;
		}

		public bool IsSame( LannotoEncryptedString value )
		{
			return this.value == value.value;
		}

		public bool IsNull()
		{
			return value == null;
		}
	}
}
