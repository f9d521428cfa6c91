/*
 * Lists folder-search states; the EnumMember attributes carry no Value, so each state travels by
 * its member name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Progress
{
    [DataContract]
    public enum FolderSearchState
    {
        [EnumMember] Searching,
        [EnumMember] Failed,
        [EnumMember] Completed,
        [EnumMember] Idle,
        [EnumMember] Aborted,
        [EnumMember] Waiting
    }
}
