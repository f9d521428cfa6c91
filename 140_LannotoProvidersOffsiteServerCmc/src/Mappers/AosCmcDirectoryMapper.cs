/*
 * Copies directory listing entries field by field into the WelleRix API LannotoDirectoryInfo. The
 * list overload applies the single mapping to each element with ConvertAll.
 */
using System.Collections.Generic;
using System.Linq;
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
using AosLannotoDirectoryInfo = Lannoto.Contracts.Data.DriveManagement.LannotoDirectoryInfo;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class AosCmcDirectoryMapper
    {
        /// <summary>
        /// No null check, so a null entry in the source list throws when its fields are read.
        /// </summary>
        public static LannotoDirectoryInfo ToWelleRixDirectoryInfo(this AosLannotoDirectoryInfo directoryInfo)
        {
            return new LannotoDirectoryInfo
            {
                HasChildDirectories = directoryInfo.HasChildDirectories,
                DirectoryName = directoryInfo.DirectoryName,
                HasFiles = directoryInfo.HasFiles,
                DirectoryFullPath = directoryInfo.DirectoryFullPath
            };
        }

        /// <summary>
        /// ConvertAll already builds a new list, so ToList only copies it once more; the order of
        /// entries is kept.
        /// </summary>
        public static List<LannotoDirectoryInfo> Map(this List<AosLannotoDirectoryInfo> directoryInfos)
        {
            return directoryInfos
                .ConvertAll(ToWelleRixDirectoryInfo)
                .ToList();
        }
    }
}
