using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Represents the state of a tenant migration 
	/// </summary>	
	[Serializable]
	[DataContract]
	public enum TenantMigration
	{
		/// <summary>
		/// None is 0, so a tenant with no migration state set reads as None.
		/// </summary>
		[EnumMember]
		None,
		[EnumMember]
		Started,
		[EnumMember]
		Done
	}
}
