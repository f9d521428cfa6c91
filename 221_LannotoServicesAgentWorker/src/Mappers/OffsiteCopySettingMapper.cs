/*
 * Extension methods that convert offsite copy settings to and from their brief form, copying ID,
 * MultipleLocationsEnabled and MaximumLocationsAllowed in each direction. A null source yields
 * null instead of throwing, so callers can apply them to optional values.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class OffsiteCopySettingMapper
    {
        /// <summary>
        /// Returning null here works because an extension method can be called on a null receiver.
        /// </summary>
        public static OffsiteCopySettingsBrief ToOffsiteCopySettingsBrief(this OffsiteCopySetting offsiteCopySetting)
        {
            if (offsiteCopySetting == null)
            {
                return null;
            }

            return new OffsiteCopySettingsBrief {
                Id = offsiteCopySetting.ID,
                MultipleLocationsEnabled = offsiteCopySetting.MultipleLocationsEnabled,
                MaximumLocationsAllowed = offsiteCopySetting.MaximumLocationsAllowed
            };
        }

        public static OffsiteCopySetting ToOffsiteCopySetting(this OffsiteCopySettingsBrief offsiteCopySettingBrief)
        {
            if (offsiteCopySettingBrief == null)
            {
                return null;
            }

            return new OffsiteCopySetting {
                ID = offsiteCopySettingBrief.Id,
                MultipleLocationsEnabled = offsiteCopySettingBrief.MultipleLocationsEnabled,
                MaximumLocationsAllowed = offsiteCopySettingBrief.MaximumLocationsAllowed
            };
        }
    }
}
