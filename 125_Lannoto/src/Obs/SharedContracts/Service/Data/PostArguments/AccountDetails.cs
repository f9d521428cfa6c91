/*
 * Serializable user name and password pair sent as part of SessionDetails. It has only the
 * two-argument constructor, which the data contract serializer does not need when reading.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.PostArguments
{
	[DataContract]
	public class AccountDetails
	{
		#region Properties

		[DataMember]
		public string Username { get; set; }

		[DataMember]
		public string Password { get; set; }

		#endregion Properties

		#region Constructor

		public AccountDetails(string userName, string password)
		{
			Username = userName;
			Password = password;
		}

		#endregion Constructor
	}
}
