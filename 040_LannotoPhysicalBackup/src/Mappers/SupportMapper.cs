/*
 * Maps support and update data into API brief objects. Support statistics arrive as a list of
 * id/value pairs and are spread onto named fields of one brief by their numeric id. Update-check
 * details and live chat information are copied field by field.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class SupportMapper
    {
        /// <summary>
        /// Null gives an empty brief. Ids 1 to 4 each fill one field, and any other id is ignored;
        /// if an id appears twice, the later entry wins. For example, a list holding only ids 2 and
        /// 4 leaves CustomerSatisfactionValue and EmailResponseValue at their defaults.
        /// </summary>
        public static SupportStatisticBrief ToSupportStatisticsBrief(this List<SupportStatistic> supportStatistics)
        {
            var supportStatisticBrief = new SupportStatisticBrief();

            if (supportStatistics == null)
            {
                return supportStatisticBrief;
            }

            //Known API requirements - we need this to change so new support features are added
            //as expected
            foreach (var stat in supportStatistics)
            {
                // Ids are matched as fixed numbers, so a new statistic needs its own case here
                // before it appears in the API.
                switch (stat.Id)
                {
                    case 1:
                        {
                            supportStatisticBrief.CustomerSatisfactionValue = stat.FeatureValue;
                            break;
                        }

                    case 2:
                        {
                            supportStatisticBrief.PhoneResponseValue = stat.FeatureValue;
                            break;
                        }

                    case 3:
                        {
                            supportStatisticBrief.EmailResponseValue = stat.FeatureValue;
                            break;
                        }

                    case 4:
                        {
                            supportStatisticBrief.LiveChatResponseValue = stat.FeatureValue;
                            break;
                        }
                }
            }

            return supportStatisticBrief;
        }

        public static CheckForUpdateDetailsBrief ToCheckForUpdateDetailsBrief(this CheckForUpdateDetails checkForUpdateDetails)
        {
            // Null gives an empty brief rather than null, so callers always receive an object.
            if (checkForUpdateDetails == null)
            {
                return new CheckForUpdateDetailsBrief();
            }

            return new CheckForUpdateDetailsBrief
            {
                LatestVersion = checkForUpdateDetails.LatestVersion,
                DownloadURL = checkForUpdateDetails.DownloadURL,
                ChangeLogURL = checkForUpdateDetails.ChangeLogURL,
                ModalHTML = checkForUpdateDetails.ModalHTML,
                NotifyUpdate = checkForUpdateDetails.NotifyUpdate,
                UpdateAvailable = checkForUpdateDetails.UpdateAvailable
            };
        }

        public static LiveChatInformationBrief ToLiveChatInformationBreif(this LiveChat liveChat)
        {
            // Unlike the update mapper, null live chat data gives null. Status is exposed as
            // LiveChatStatus.
            if (liveChat == null)
            {
                return null;
            }

            return new LiveChatInformationBrief
            {
                Emails = liveChat.Emails,
                PhoneNumbers = liveChat.PhoneNumbers,
                Enabled = liveChat.Enabled,
                LiveChatStatus = liveChat.Status
            };
        }
    }
}
