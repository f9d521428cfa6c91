using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Providers.ControllersV5.Helpers
{
  public static class ErrorMessageBriefs
  {
    public static List<ErrorMessageBrief> Map(List<ErrorMessage> errorMessages)
    {
      List<ErrorMessageBrief> result = new List<ErrorMessageBrief>();

      foreach (ErrorMessage errorMessageItem in errorMessages)
      {
        // Marking the first item changes the caller's message object, so the flag persists after
        // mapping.
        if (!errorMessageItem.Items.Any(x => x.TopLevelItem) && errorMessageItem.Items.Any())
        {
          // top level item not set for this item - set the first item as the top one
          errorMessageItem.Items[0].TopLevelItem = true;
        }

        // take the details of the error message and map to the brief format
        ErrorMessageBrief errorMessageBrief = new ErrorMessageBrief
        {
          ErrorMessageId = errorMessageItem.Guid,
          ErrorTime = errorMessageItem.ErrorTime,
          Severity = errorMessageItem.Severity,
        };

        // This value is never read; the brief is built from the next expression.
        ErrorMessageItem topLevelItem = errorMessageItem.Items.FirstOrDefault(x => x.TopLevelItem);
        // After the loop step above, any message with items has a top level item, so the fallback
        // only matters for messages with no items, which give null.
        ErrorMessageItem firstItemOrTop = errorMessageItem.Items.FirstOrDefault(x => x.TopLevelItem) ??
                                          (errorMessageItem.Items.Count == 0
                                            ? null
                                            : errorMessageItem.Items[0]); // if no top level item - grab the first one

        if (firstItemOrTop != null)
        {
          errorMessageBrief.ErrorCode = firstItemOrTop.ErrorCode;
          // The parameters are assigned by reference, not copied, so the brief and the stored item
          // share them.
          errorMessageBrief.ErrorParameters = firstItemOrTop.ErrorParameters;
          // Messages with no items are dropped, so the result can be shorter than the input; an
          // empty input list gives an empty result.
          result.Add(errorMessageBrief);
        }
      }

      return result;
    }
  }
}
