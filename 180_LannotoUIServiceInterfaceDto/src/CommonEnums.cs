/*
 * Three plain enums: the columns of a file-level restore, whether a host issue is added or
 * removed, and the kinds of host issue.
 */
namespace Lannoto.UI.Service.Interface.Dto {

	public enum FileLevelRestoreColumn {
		Name,
		Size,
		LastModified
	}

	public enum HostIssueFlag {
		AddIssue,
		RemoveIssue
	}

	public enum HostIssueType {
		IncompatibleVersion,
		SwitchedOff,
		LicenseIssue
	}

}
