/*
 * Converts error messages into briefs that carry the identifier, time, severity and operation
 * type, plus the code, parameters and info type of one top-level item; messages with no items
 * produce no brief.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Providers.Controllers.Helpers
{
    public static class ErrorMessageBriefs
    {
        public static List<ErrorMessageBrief> Map(List<ErrorMessage> errorMessages)
        {
            var errorMessageBriefList = new List<ErrorMessageBrief>();

            foreach (var msg in errorMessages)
            {
                // Changes the input: when no item is flagged as top level, the first item is
                // flagged, so the lookup below finds it.
                if (!msg.Items.Any(x => x.TopLevelItem) && msg.Items.Any())
                {
                    msg.Items[0].TopLevelItem = true;
                }

                var errorMessageBrief = new ErrorMessageBrief
                {
                    ErrorMessageId = msg.Guid,
                    ErrorTime = msg.ErrorTime,
                    Severity = msg.Severity,
                    OperationType = msg.OperationType
                };

                // When several items are flagged, the first flagged one supplies the brief's error
                // fields.
                var errorMsgItem = msg.Items.FirstOrDefault(x => x.TopLevelItem) ?? (msg.Items.FirstOrDefault(x => x.TopLevelItem) == null && msg.Items.Count != 0 ? msg.Items[0] : null);

                if (errorMsgItem != null)
                {
                    errorMessageBrief.ErrorCode = errorMsgItem.ErrorCode;
                    errorMessageBrief.ErrorParameters = errorMsgItem.ErrorParameters;
                    errorMessageBrief.ErrorInfoType = errorMsgItem.ErrorInfoType;

                    errorMessageBriefList.Add(errorMessageBrief);
                }
            }

            return errorMessageBriefList;
        }
    }
}
