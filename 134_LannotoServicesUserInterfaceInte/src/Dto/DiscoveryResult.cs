/*
 * Kinds of host problem, and a flag to add or remove one.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
{
	public enum HostIssueType
	{
		IncompatibleVersion,
		SwitchedOff,
		LicenseIssue,
		MissingHostOsType,
	}

	public enum HostIssueFlag
	{
		AddIssue,
		RemoveIssue
	}
}
