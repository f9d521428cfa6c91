/*
 * Maps directory details returned by an instruction response into the Lannoto directory contracts.
 * ToDirectoryListResponse wraps the list produced by ToLannotoDirectoryInfoList, which in turn
 * converts each entry with ToLannotoDirectoryInfo.
 */
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class DirectoryListResponseMapper
    {
        /// <summary>
        /// A null input gives null rather than a response with an empty SubDirectories list. An
        /// empty input gives a response whose list is empty.
        /// </summary>
        public static DirectoryListResponse ToDirectoryListResponse(
            this List<DirectoryDetails> directoryDetailsList)
        {
            if (directoryDetailsList == null)
            {
                return null;
            }

            return new DirectoryListResponse
            {
                SubDirectories = directoryDetailsList.ToLannotoDirectoryInfoList()
            };
        }

        public static List<LannotoDirectoryInfo> ToLannotoDirectoryInfoList(
            this List<DirectoryDetails> directoryDetailsList)
        {
            if (directoryDetailsList == null)
            {
                return null;
            }
            List<LannotoDirectoryInfo> lannotoDirectoryInfos = new List<LannotoDirectoryInfo>();
            foreach (var directoryDetail in directoryDetailsList)
            {
                // Null entries are dropped, so the output can be shorter than the input; for
                // example, three entries with one null yield two.
                if (directoryDetail != null)
                {
                    lannotoDirectoryInfos.Add(directoryDetail.ToLannotoDirectoryInfo());
                }
            }
            return lannotoDirectoryInfos;
        }

        /// <summary>
        /// Copies the full path, the name and the child-directory flag field for field, with no
        /// path normalisation or validation here. A null input yields null.
        /// </summary>
        public static LannotoDirectoryInfo ToLannotoDirectoryInfo(this DirectoryDetails directoryDetails)
        {
            if (directoryDetails == null)
            {
                return null;
            }

            return new LannotoDirectoryInfo
            {
                 DirectoryFullPath = directoryDetails.DirectoryFullPath,
                 DirectoryName = directoryDetails.DirectoryName,
                 HasChildDirectories = directoryDetails.HasChildDirectories
            };
        }
    }
}
