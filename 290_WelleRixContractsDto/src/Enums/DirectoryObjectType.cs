/*
 * Lists directory object kinds with implicit values, so Unknown is 0 and UnknownGuest is 12.
 */
namespace WelleRix.Contracts.Dto.Enums
{
	public enum DirectoryObjectType
	{
		Unknown,
		User,
		Group,
		ServicePrincipal,
		SharePointGroup,
		OrgContact,
		SharePointUser,
		SharePointEveryone,
		SharePointEveryoneExceptExternal,
		Guest,
		SecurityGroup,
		AllUsers,
		UnknownGuest
	}
}
