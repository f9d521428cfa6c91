/*
 * Maps Exchange item-level restore data between the contract types and the brief types that the
 * user interface uses. Item identifiers are copied field by field in both directions. They are
 * also packed into and unpacked from a single tree-node id string made of three parts joined by
 * underscores. Email dates are turned into display strings with helper formats, and list mappings
 * return lazy sequences unless noted.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ExchangeItemLevelRestoreMapper
    {
        public static ExchangeItemID MapBrief(ExchangeItemIdBrief exchangeItemId)
        {
            return new ExchangeItemID
            {
                Id = exchangeItemId.Id,
                ParentId = exchangeItemId.ParentId,
                Types = exchangeItemId.Types
            };
        }

        /// <summary>
        /// For example, Id "a", ParentId "b" and Types "c" give "a_b_c"; MapTreeId(string) splits
        /// this back into the three parts.
        /// </summary>
        public static string MapTreeId(ExchangeItemID exchangeItemId)
        {
            return exchangeItemId.Id + "_" + exchangeItemId.ParentId + "_" + exchangeItemId.Types;
        }

        /// <summary>
        /// Every "$$" is removed before splitting, so "a_b_c$$" also yields a, b and c. Input with
        /// fewer than three underscore-separated parts throws IndexOutOfRangeException, and any
        /// parts after the third are ignored.
        /// </summary>
        public static ExchangeItemID MapTreeId(string treeId)
        {
            
            var splitId = treeId.Replace("$$","").Split('_');
            return new ExchangeItemID
            {
                Id = splitId[0],
                ParentId = splitId[1],
                Types = splitId[2]
            };
        }

        /// <summary>
        /// Only email previews are mapped, and any other preview kind gives null. Because of this,
        /// MapEmailList can yield null entries.
        /// </summary>
        public static ExchangeEmailPreviewBrief Map(ExchangePreview exchangePreview)
        {
            if (!(exchangePreview is ExchangeEmailPreview exchangeEmailPreview))
            {
                return null;
            }

            // The same creation date is formatted twice: in a sortable format for DateSortable, so
            // the grid can sort on it, and in a short textual format for display.
            var created = exchangeEmailPreview.Created.FormatDateTime(ItemLevelRestore.Sortable, true);
            return new ExchangeEmailPreviewBrief
            {
                ContainsAttachments = exchangeEmailPreview.ContainsAttachments,
                Created = exchangeEmailPreview.Created.FormatDateTime(ItemLevelRestore.TextualShort, true),
                ExchangeItemIdBrief = MapBrief(exchangeEmailPreview.ItemID),
                From = exchangeEmailPreview.From,
                Subject = exchangeEmailPreview.Subject,
                To = exchangeEmailPreview.To,
                DateSortable = created
            };
        }

        /// <summary>
        /// The error flag does not come from the progress object; the caller supplies it.
        /// </summary>
        public static ExchangeExtractionProgressBrief Map(ExchangeExtractionProgress exchangeExtractionProgress, bool hasErrors = false)
        {
            return new ExchangeExtractionProgressBrief
            {
                Folders = exchangeExtractionProgress.Folders,
                Mailboxes = exchangeExtractionProgress.Mailboxes,
                Messages = exchangeExtractionProgress.Messages,
                Percentage = exchangeExtractionProgress.Percentage,
                Running = exchangeExtractionProgress.Running,
                HasErrors = hasErrors
            };
        }

        /// <summary>
        /// The reverse mapping always marks the item as an email and rebuilds its id with MapBrief.
        /// DateSortable is not carried back.
        /// </summary>
        public static ExchangeEmailPreview Map(ExchangeEmailPreviewBrief exchangeEmailPreviewBrief)
        {
            return new ExchangeEmailPreview
            {
                ItemID = MapBrief(exchangeEmailPreviewBrief.ExchangeItemIdBrief),
                From = exchangeEmailPreviewBrief.From,
                Created = exchangeEmailPreviewBrief.Created,
                ContainsAttachments = exchangeEmailPreviewBrief.ContainsAttachments,
                ItemType = GridItemType.Email,
                Subject = exchangeEmailPreviewBrief.Subject,
                To = exchangeEmailPreviewBrief.To
            };
        }

        /// <summary>
        /// Fields are copied one to one, with only the casing of names changing, for example
        /// MIMEFrom to MimeFrom. Created is the only value that is converted, into a short display
        /// string.
        /// </summary>
        public static ExchangeEmailBrief Map(ExchangeEmail exchangeEmail)
        {            
            return new ExchangeEmailBrief
            {
                AttachmentFilenames = exchangeEmail.AttachmentFilenames,
                ClientSubmitTime = exchangeEmail.ClientSubmitTime,
                Codepage = exchangeEmail.Codepage,
                Created = exchangeEmail.Created.FormatDateTime(ItemLevelRestore.TextualShort, true),
                From = exchangeEmail.From,
                HasAttachments = exchangeEmail.HasAttachments,
                HtmlBody = exchangeEmail.HtmlBody,
                PlainText = exchangeEmail.Plaintext,
                InternetHeaders = exchangeEmail.InternetHeaders,
                MimeFrom = exchangeEmail.MIMEFrom,
                MimeTo = exchangeEmail.MIMETo,
                SmtpFrom = exchangeEmail.SMTPFrom,
                SmtpTo = exchangeEmail.SMTPTo,
                To = exchangeEmail.To,
                Type = exchangeEmail.Type,
                Subject = exchangeEmail.Subject
            };
        }

        /// <summary>
        /// Expandable is not set on the way back; only the counts, the name and the id are copied.
        /// </summary>
        public static ExchangeTreeNode Map(ExchangeTreeNodeBrief exchangeTreeNodeBrief)
        {
            return new ExchangeTreeNode
            {
                Count = exchangeTreeNodeBrief.Count,
                Name = exchangeTreeNodeBrief.Name,
                SubCount = exchangeTreeNodeBrief.SubCount,
                ItemID = MapBrief(exchangeTreeNodeBrief.ItemId)
            };
        }

        /// <summary>
        /// The Select is deferred, so the previews are mapped when the result is enumerated, and
        /// again on every further enumeration.
        /// </summary>
        public static IEnumerable<ExchangeEmailPreviewBrief> MapEmailList(List<ExchangePreview> exchangePreviews)
        {
            return exchangePreviews.Select(Map);
        }

        /// <summary>
        /// The node list is materialized here, so the brief holds a fixed list. The mailboxCount
        /// argument is stored as LoadedMailCount.
        /// </summary>
        public static ExchangeMailboxBrief MapMailbox(List<ExchangeTreeNode> exchangeTreeNodes, long verificationToken, int mailboxCount)
        {
            return new ExchangeMailboxBrief
            {
                Items = MapTreeNodeList(exchangeTreeNodes).ToList(),
                VerificationToken = verificationToken,
                LoadedMailCount = mailboxCount
            };
        }

        public static IEnumerable<ExchangeTreeNodeBrief> MapTreeNodeList(List<ExchangeTreeNode> exchangeTreeNodes)
        {
            return exchangeTreeNodes.Select(node => new ExchangeTreeNodeBrief
            {
                Count = node.Count,
                Expandable = node.Expandable,
                ItemId = MapBrief(node.ItemID),
                Name = node.Name,
                SubCount = node.SubCount
            });
        }

        public static ExchangeItemIdBrief MapBrief(ExchangeItemID exchangeItemId)
        {
            return new ExchangeItemIdBrief
            {
                Id = exchangeItemId.Id,
                ParentId = exchangeItemId.ParentId,
                Types = exchangeItemId.Types
            };
        }

        /// <summary>
        /// Produces the same fields as MapBrief(ExchangeItemIdBrief) and differs only in name.
        /// </summary>
        public static ExchangeItemID MapId(ExchangeItemIdBrief exchangeItemIdBrief)
        {
            return new ExchangeItemID
            {
                Id = exchangeItemIdBrief.Id,
                ParentId = exchangeItemIdBrief.ParentId,
                Types = exchangeItemIdBrief.Types
            };
        }
    }
}
