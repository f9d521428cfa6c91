namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// AddIssue is 0, so a default value of this type means AddIssue.
    /// </summary>
    public enum HostIssueFlag
    {
        AddIssue,
        RemoveIssue
    }
}
