/*
 * Copies drive-management directory info into the public API directory DTO field by field; the
 * list overload applies the single-item Map to each entry in order.
 */
using System.Collections.Generic;
using System.Linq;
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;

namespace Lannoto.Providers.MspClient.Mappers
{
	public static class LannotoDirectoryMapper
	{
		/// <summary>
		/// A null directoryInfo throws here, because its properties are read without a check.
		/// </summary>
		public static LannotoDirectoryInfo Map(Lannoto.Contracts.Data.DriveManagement.LannotoDirectoryInfo directoryInfo)
		{
			return new LannotoDirectoryInfo
			{
				HasChildDirectories = directoryInfo.HasChildDirectories,
				DirectoryName = directoryInfo.DirectoryName,
				HasFiles = directoryInfo.HasFiles,
				DirectoryFullPath = directoryInfo.DirectoryFullPath
			};
		}

		public static List<LannotoDirectoryInfo> Map(List<Lannoto.Contracts.Data.DriveManagement.LannotoDirectoryInfo> directoryInfos)
		{
			// A null list throws from Select.
			return directoryInfos.Select(Map).ToList();
		}
	}
}
