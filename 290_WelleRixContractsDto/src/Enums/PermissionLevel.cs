/*
 * Permission levels with implicit values: Administrator 0, Editor 1, Reader 2.
 */
namespace WelleRix.Contracts.Dto.Enums
{
	public enum PermissionLevel
	{
		Administrator,
		Editor,
		Reader
	}
}
