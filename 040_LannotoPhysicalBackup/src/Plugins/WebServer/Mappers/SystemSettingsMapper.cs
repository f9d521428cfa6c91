/*
 * Translates system settings in both directions between the internal SystemSettings contract and
 * the SystemSettingsBrief used by the web UI. The two extension methods mirror each other field by
 * field, and both return null for a null input.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;

namespace Lannoto.PhysicalBackup.Plugins.WebServer.Mappers
{
    public static class SystemSettingsMapper
    {
        #region Contracts.Data.SystemSettings

        public static SystemSettingsBrief ToSystemSettingsBrief(this SystemSettings systemSettings)
        {
            if (systemSettings == null)
            {
                return null;
            }

            // IsFirstPrimaryBackup surfaces as IsFirstBackup and Wait7DaysBeforeCheck as
            // WaitSevenDaysBeforeCheck; the other four properties keep their names.
            return new SystemSettingsBrief
            {
                IsFirstBackup = systemSettings.IsFirstPrimaryBackup,
                CheckForFutureUpdates = systemSettings.CheckForFutureUpdates,
                WaitSevenDaysBeforeCheck = systemSettings.Wait7DaysBeforeCheck,
                SecondaryStartFromScratchDetails = systemSettings.SecondaryStartFromScratchDetails,
                IsPrimaryStartFromScratchDetected = systemSettings.IsPrimaryStartFromScratchDetected,
                IsSecondaryStartFromScratchDetected = systemSettings.IsSecondaryStartFromScratchDetected
            };
        }
        #endregion

        #region Contracts.Data.Api.SystemSettingsBrief

        public static SystemSettings ToSystemSettings(this SystemSettingsBrief systemSettingsBrief)
        {
            if (systemSettingsBrief == null)
            {
                return null;
            }

            // This is the exact inverse of ToSystemSettingsBrief. A property added to only one of
            // the two mappings is lost when settings make a round trip through the UI.
            return new SystemSettings
            {
                IsFirstPrimaryBackup = systemSettingsBrief.IsFirstBackup,
                CheckForFutureUpdates = systemSettingsBrief.CheckForFutureUpdates,
                Wait7DaysBeforeCheck = systemSettingsBrief.WaitSevenDaysBeforeCheck,
                SecondaryStartFromScratchDetails = systemSettingsBrief.SecondaryStartFromScratchDetails,
                IsPrimaryStartFromScratchDetected = systemSettingsBrief.IsPrimaryStartFromScratchDetected,
                IsSecondaryStartFromScratchDetected = systemSettingsBrief.IsSecondaryStartFromScratchDetected
            };
        }

        #endregion
    }
}
