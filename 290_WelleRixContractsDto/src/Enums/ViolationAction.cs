/*
 * Violation actions with implicit values: None 0, Approve 1, Remove 2.
 */
namespace WelleRix.Contracts.Dto.Enums
{
	public enum ViolationAction
	{
		None,
		Approve,
		Remove
	}
}
