namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// AddIssue is 0, so a default value of this type means AddIssue.
    /// </summary>
    public enum HostIssueFlag
    {
        AddIssue,
        RemoveIssue,
        // Appended for the engine (221), whose host issues name the flag by what happened: the
        // raising names are AddIssue, the clearing names RemoveIssue.
        None = AddIssue,
        Found = AddIssue,
        Failed = AddIssue,
        Disconnected = AddIssue,
        AlwaysBroadcast = RemoveIssue,
        Resolved = RemoveIssue,
        Disconnection_Resolved = RemoveIssue
    }
}
