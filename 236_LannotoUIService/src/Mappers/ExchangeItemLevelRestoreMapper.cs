/*
 * Converts Exchange item-level restore data between the contract types and the UI Brief DTOs in
 * both directions: email previews, full emails, mailbox tree nodes, extraction progress and item
 * IDs. Item IDs also have a string form for tree nodes, "Id_ParentId_Types", which MapTreeId
 * builds from an ID and parses back from a string. Each email preview carries two renderings of
 * its date, a short textual one for display and a sortable one for ordering.
 */
using Lannoto.Contracts.Data.FileLevelRestore;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Helpers;

namespace Lannoto.UI.Service.Mappers
{
    public static class ExchangeItemLevelRestoreMapper
    {
        #region Mapping to Brief
        /// <summary>
        /// Any ExchangePreview that is not an ExchangeEmailPreview maps to null, so the lists from
        /// MapEmailList can contain null entries.
        /// </summary>
        public static ExchangeEmailPreviewBrief Map(ExchangePreview exchangePreview)
        {
            var exchangeEmailpreview = exchangePreview as ExchangeEmailPreview;

            if (exchangeEmailpreview == null) return null;

            // The sortable rendering goes into DateSortable so the grid can order by date while
            // Created holds only display text.
            var created = ItemLevelRestore.FormatDateTime(exchangeEmailpreview.Created, ItemLevelRestore.Sortable);

            var exchangeEmailPreviewBrief = new ExchangeEmailPreviewBrief()
            {
                ContainsAttachments = exchangeEmailpreview.ContainsAttachments,
                Created = ItemLevelRestore.FormatDateTime(exchangeEmailpreview.Created, ItemLevelRestore.TextualShort),
                ExchangeItemIdBrief = MapBrief(exchangeEmailpreview.ItemID),
                From = exchangeEmailpreview.From,
                Subject = exchangeEmailpreview.Subject,
                To = exchangeEmailpreview.To,
                DateSortable = created
            };

            return exchangeEmailPreviewBrief;
        }

        /// <summary>
        /// hasErrors has no counterpart in the contract, so the caller decides it; it defaults to
        /// false.
        /// </summary>
        public static ExchangeExtractionProgressBrief Map(ExchangeExtractionProgress exchangeExtractionProgress, bool hasErrors = false)
        {
            return new ExchangeExtractionProgressBrief()
            {
                Folders = exchangeExtractionProgress.Folders,
                Mailboxes = exchangeExtractionProgress.Mailboxes,
                Messages = exchangeExtractionProgress.Messages,
                Percentage = exchangeExtractionProgress.Percentage,
                Running = exchangeExtractionProgress.Running,
                HasErrors = hasErrors
            };
        }
        #endregion

        #region Mapping to Data Contract
        /// <summary>
        /// Brief-to-contract direction of the MapBrief overloads; it builds the same result as
        /// MapId.
        /// </summary>
        public static ExchangeItemID MapBrief(ExchangeItemIdBrief exchangeItemId)
        {
            var exchangeItemIdData = new ExchangeItemID()
            {
                Id = exchangeItemId.Id,
                ParentId = exchangeItemId.ParentId,
                Types = exchangeItemId.Types
            };

            return exchangeItemIdData;
        }

        public static string MapTreeId(ExchangeItemID exchangeItemId)
        {
            // Example: Id "a", ParentId "b", Types "c" give "a_b_c". Parsing back recovers the
            // parts only when none of them contains an underscore.
            return exchangeItemId.Id + "_" + exchangeItemId.ParentId + "_" + exchangeItemId.Types;
        }

        public static ExchangeItemID MapTreeId(string treeId)
        {
            // Every "$$" is removed before splitting, so "$$a_b_c" parses like "a_b_c". Fewer than
            // three parts throws IndexOutOfRangeException, and parts after the third are ignored.
            var splitter = treeId.Replace("$$", "").Split('_');

            var exchangeItemId = new ExchangeItemID()
            {
                Id = splitter[0],
                ParentId = splitter[1],
                Types = splitter[2]
            };

            return exchangeItemId;
        }
        /// <summary>
        /// Created is copied back as the brief's display text without reparsing, DateSortable is
        /// not carried back, and ItemType is always set to EmailItem.
        /// </summary>
        public static ExchangeEmailPreview Map(ExchangeEmailPreviewBrief exchangeEmailPreviewBrief)
        {
            var exchangeEmailPreview = new ExchangeEmailPreview();

            exchangeEmailPreview.ItemID = MapBrief(exchangeEmailPreviewBrief.ExchangeItemIdBrief);
            exchangeEmailPreview.From = exchangeEmailPreviewBrief.From;
            exchangeEmailPreview.Created = exchangeEmailPreviewBrief.Created;
            exchangeEmailPreview.ContainsAttachments = exchangeEmailPreviewBrief.ContainsAttachments;
            exchangeEmailPreview.ItemType = GridItemType.EmailItem;
            exchangeEmailPreview.Subject = exchangeEmailPreviewBrief.Subject;
            exchangeEmailPreview.To = exchangeEmailPreviewBrief.To;

            return exchangeEmailPreview;
        }

        /// <summary>
        /// Only Created is reformatted, to the short textual form; every other field is copied as
        /// is.
        /// </summary>
        public static ExchangeEmailBrief Map(ExchangeEmail exchangeEmail)
        {
            return new ExchangeEmailBrief()
            {
                AttachmentFilenames = exchangeEmail.AttachmentFilenames,
                ClientSubmitTime = exchangeEmail.ClientSubmitTime,
                Codepage = exchangeEmail.Codepage,
                Created = ItemLevelRestore.FormatDateTime(exchangeEmail.Created, ItemLevelRestore.TextualShort),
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
        /// Expandable is not set in this direction, although MapTreeNodeList copies it into the
        /// brief.
        /// </summary>
        public static ExchangeTreeNode Map(ExchangeTreeNodeBrief exchangeTreeNodeBrief)
        {
            return new ExchangeTreeNode()
            {
                Count = exchangeTreeNodeBrief.Count,
                Name = exchangeTreeNodeBrief.Name,
                SubCount = exchangeTreeNodeBrief.SubCount,
                ItemID = MapBrief(exchangeTreeNodeBrief.ItemId)
            };
        }
        #endregion

        /// <summary>
        /// Select is lazy, so each preview is mapped only when the result is enumerated and a
        /// change to the list before then shows up in the output.
        /// </summary>
        public static IEnumerable<ExchangeEmailPreviewBrief> MapEmailList(List<ExchangePreview> exchangePreviews)
        {
            return exchangePreviews.Select(Map);
        }

        /// <summary>
        /// ToList forces the node mapping right away. mailboxCount ends up in LoadedMailCount.
        /// </summary>
        public static ExchangeMailboxBrief MapMailbox(List<ExchangeTreeNode> exchangeTreeNodes, long verificationToken, int mailboxCount)
        {
            return new ExchangeMailboxBrief()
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
                SubCount = node.SubCount,
            });
        }

        /// <summary>
        /// Contract-to-brief direction; Id, ParentId and Types are copied one to one.
        /// </summary>
        public static ExchangeItemIdBrief MapBrief(ExchangeItemID exchangeItemId)
        {
            return new ExchangeItemIdBrief()
                {
                    Id = exchangeItemId.Id,
                    ParentId = exchangeItemId.ParentId,
                    Types = exchangeItemId.Types
                };
        }

        public static ExchangeItemID MapId(ExchangeItemIdBrief exchangeItemIdBrief)
        {
            return new ExchangeItemID()
            {
                Id = exchangeItemIdBrief.Id,
                ParentId = exchangeItemIdBrief.ParentId,
                Types = exchangeItemIdBrief.Types
            };
        }
    }
}
