/*
 * Extension methods that copy an offsite copy setting to and from its brief DTO: the id, the
 * multiple-locations flag and the maximum location count. A null input in either direction returns
 * null instead of throwing.
 */
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class OffsiteCopySettingMapper
    {
        /// <summary>
        /// The result is a new DTO, so later edits to it do not reach the source setting.
        /// </summary>
        public static Interface.Dto.OffsiteCopySettingsBrief ToOffsiteCopySettingsBrief(this OffsiteCopySetting offsiteCopySetting)
        {
            if (offsiteCopySetting == null)
            {
                return null;
            }

            Interface.Dto.OffsiteCopySettingsBrief offsiteCopySettingBrief = new Interface.Dto.OffsiteCopySettingsBrief();

            offsiteCopySettingBrief.Id = offsiteCopySetting.ID;
            offsiteCopySettingBrief.MultipleLocationsEnabled = offsiteCopySetting.MultipleLocationsEnabled;
            offsiteCopySettingBrief.MaximumLocationsAllowed = offsiteCopySetting.MaximumLocationsAllowed;

            return offsiteCopySettingBrief;
        }

        /// <summary>
        /// This is the exact reverse of ToOffsiteCopySettingsBrief over the same three fields, so a
        /// round trip preserves them.
        /// </summary>
        public static OffsiteCopySetting ToOffsiteCopySetting(this Interface.Dto.OffsiteCopySettingsBrief offsiteCopySettingBrief)
        {
            if (offsiteCopySettingBrief == null)
                return null;

            OffsiteCopySetting offsiteCopySetting = new OffsiteCopySetting();

            offsiteCopySetting.ID = offsiteCopySettingBrief.Id;
            offsiteCopySetting.MultipleLocationsEnabled = offsiteCopySettingBrief.MultipleLocationsEnabled;
            offsiteCopySetting.MaximumLocationsAllowed = offsiteCopySettingBrief.MaximumLocationsAllowed;

            return offsiteCopySetting;
        }
    }
}
