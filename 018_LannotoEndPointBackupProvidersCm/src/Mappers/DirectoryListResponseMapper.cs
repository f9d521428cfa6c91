/*
 * Turns the SDK's directory-detail list into the agent's directory-list response, copying the full
 * path, name and child-directory flag of each entry.
 */
using System.Collections.Generic;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class DirectoryListResponseMapper
    {
        /// <summary>
        /// A null list gives a null response, not a response holding an empty directory list.
        /// </summary>
        public static EndpointManagerRetrieveDirectoryListResponse
            ToDirectoryListResponse(this List<DirectoryDetails> directoryDetailsList)
        {
            return directoryDetailsList == null ? null : new EndpointManagerRetrieveDirectoryListResponse
            {
                Directories = directoryDetailsList.ToLannotoDirectoryInfoList(),
            };
        }

        /// <summary>
        /// Keeps input order and silently drops null entries, so [a, null, b] yields two items, a
        /// and b. A null list gives null, while an empty list gives an empty list.
        /// </summary>
        public static List<LannotoDirectoryInfo>
            ToLannotoDirectoryInfoList(this List<DirectoryDetails> directoryDetailsList)
        {
            if (directoryDetailsList == null)
            {
                return null;
            }
            var result = new List<LannotoDirectoryInfo>();

            foreach (var directoryDetails in directoryDetailsList)
            {
                if (directoryDetails != null)
                {
                    result.Add(directoryDetails.ToLannotoDirectoryInfo());
                }
            }

            return result;
        }

        public static LannotoDirectoryInfo ToLannotoDirectoryInfo(this DirectoryDetails directoryDetails)
        {
            return directoryDetails == null ? null : new LannotoDirectoryInfo
            {
                DirectoryFullPath = directoryDetails.DirectoryFullPath,
                DirectoryName = directoryDetails.DirectoryName,
                HasChildDirectories = directoryDetails.HasChildDirectories
            };
        }
    }
}
