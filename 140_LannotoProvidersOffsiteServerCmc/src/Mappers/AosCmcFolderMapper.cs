/*
 * Translates the offsite server's folder creation result into the WelleRix API enum.
 * SpecialFolder, OsDrive, FailedDirectoryExists and FailedInvalidDriveLetter map by name, and
 * every other value falls through to Success.
 */
using AosCreateNewFolderResult = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult;
using CmcCreateNewFolderResult = WelleRix.Contracts.Dto.Enums.Common.CreateNewFolderResult;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class AosCmcFolderMapper
    {
        public static CmcCreateNewFolderResult ToAosCmcNewFolderResult(this AosCreateNewFolderResult createNewFolderResult)
        {
            switch (createNewFolderResult)
            {
                case AosCreateNewFolderResult.SpecialFolder:
                    {
                        return CmcCreateNewFolderResult.SpecialFolder;
                    }
                case AosCreateNewFolderResult.OsDrive:
                    {
                        return CmcCreateNewFolderResult.OsDrive;
                    }
                case AosCreateNewFolderResult.FailedDirectoryExists:
                    {
                        return CmcCreateNewFolderResult.FailedDirectoryExists;
                    }
                case AosCreateNewFolderResult.FailedInvalidDriveLetter:
                    {
                        return CmcCreateNewFolderResult.FailedInvalidDriveLetter;
                    }

                // Any value not listed above, including an unknown or newly added failure, is
                // reported as Success.
                default:

                    return CmcCreateNewFolderResult.Success;
            }
        }
    }
}
