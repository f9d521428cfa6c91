/*
 * Converts Exchange item-level-restore contract objects to and from their Brief counterparts, both
 * singly and in lists. Item IDs are the shared piece: preview, email-preview and tree-node
 * mappings pass their ID through one of the MapBrief overloads, and MapTreeId turns an ID into an
 * underscore-joined string and back. Email dates are rendered through
 * ItemLevelRestore.FormatDateTime on the way to the Brief form.
 */
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Worker.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class ExchangeItemLevelRestoreMapper
    {
        /// <summary>
        /// Builds an ExchangeItemID from its brief form by copying Id, ParentId and Types; MapId
        /// copies the same fields.
        /// </summary>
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
        /// Example: Id "a", ParentId "b", Types "c" gives "a_b_c", which the string overload parses
        /// back.
        /// </summary>
        public static string MapTreeId(ExchangeItemID exchangeItemId)
        {
            return exchangeItemId.Id + "_" + exchangeItemId.ParentId + "_" + exchangeItemId.Types;
        }

        public static ExchangeItemID MapTreeId(string treeId)
        {
            // Every "$$" in the string is removed before splitting; fewer than three parts throws
            // IndexOutOfRangeException, and an underscore inside a component shifts the parts, so
            // components must be underscore-free for the round trip to hold.
            string[] ids = treeId.Replace("$$", "").Split('_');
            return new ExchangeItemID { Id = ids[0], ParentId = ids[1], Types = ids[2] };
        }

        #region MapToBrief

        public static ExchangeEmailPreviewBrief Map(ExchangePreview exchangePreview)
        {
            // Only email previews can be mapped; any other preview kind yields null.
            ExchangeEmailPreview exchangeEmailPreview = exchangePreview as ExchangeEmailPreview;

            if (exchangeEmailPreview == null)
            {
                return null;
            }

            // Created is formatted twice: once in the sortable pattern for ordering and once in
            // the short textual pattern for display.
            string dateSortable = ItemLevelRestore.FormatDateTime(
                exchangeEmailPreview.Created,
                ItemLevelRestore.Sortable, true);

            return new ExchangeEmailPreviewBrief
            {
                ContainsAttachments = exchangeEmailPreview.ContainsAttachments,
                Created = ItemLevelRestore.FormatDateTime(
                    exchangeEmailPreview.Created, ItemLevelRestore.TextualShort, true),
                ExchangeItemIdBrief = MapBrief(exchangeEmailPreview.ItemID),
                From = exchangeEmailPreview.From,
                Subject = exchangeEmailPreview.Subject,
                To = exchangeEmailPreview.To,
                DateSortable = dateSortable,
            };
        }

        /// <summary>
        /// Extension method; hasErrors does not come from the progress object and stays false
        /// unless the caller passes it.
        /// </summary>
        public static ExchangeExtractionProgressBrief Map(
            this ExchangeExtractionProgress exchangeExtractionProgress, bool hasErrors = false)
        {
            return new ExchangeExtractionProgressBrief
            {
                Folders = exchangeExtractionProgress.Folders,
                Mailboxes = exchangeExtractionProgress.Mailboxes,
                Messages = exchangeExtractionProgress.Messages,
                Percentage = exchangeExtractionProgress.Percentage,
                Running = exchangeExtractionProgress.Running,
                HasErrors = hasErrors,
            };
        }

        #endregion

        #region  MapToDataContract

        public static ExchangeEmailPreview Map(ExchangeEmailPreviewBrief exchangeEmailPreviewBrief)
        {
            // ItemType is always set to Email here; the other fields are copied one to one from
            // the brief.
            return new ExchangeEmailPreview
            {
                ItemID = MapBrief(exchangeEmailPreviewBrief.ExchangeItemIdBrief),
                ItemType = GridItemType.Email,
                From = exchangeEmailPreviewBrief.From,
                Subject = exchangeEmailPreviewBrief.Subject,
                To = exchangeEmailPreviewBrief.To,
                Created = exchangeEmailPreviewBrief.Created,
                ContainsAttachments = exchangeEmailPreviewBrief.ContainsAttachments
            };
        }

        public static ExchangeEmailBrief Map(ExchangeEmail exchangeEmail)
        {
            // Besides formatting Created, this renames Plaintext to PlainText and the MIME and
            // SMTP fields to Mime and Smtp casing; other fields are copied as they are.
            return new ExchangeEmailBrief
            {
                AttachmentFilenames = exchangeEmail.AttachmentFilenames,
                ClientSubmitTime = exchangeEmail.ClientSubmitTime,
                Codepage = exchangeEmail.Codepage,
                Created = ItemLevelRestore.FormatDateTime(exchangeEmail.Created, ItemLevelRestore.TextualShort, true),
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

        public static ExchangeTreeNode Map(ExchangeTreeNodeBrief exchangeTreeNodeBrief)
        {
            // Expandable is not carried back from the brief node.
            return new ExchangeTreeNode()
            {
                Count = exchangeTreeNodeBrief.Count,
                Name = exchangeTreeNodeBrief.Name,
                SubCount = exchangeTreeNodeBrief.SubCount,
                ItemID = MapBrief(exchangeTreeNodeBrief.ItemId),
            };
        }

        #endregion

        #region  Map Collections

        public static IEnumerable<ExchangeEmailPreviewBrief> MapEmailList(
            List<ExchangePreview> exchangePreviews)
        {
            // Deferred: previews are mapped only when the result is enumerated, and non-email
            // previews appear as null entries.
            return exchangePreviews.Select(node => Map(node));
        }

        public static ExchangeMailboxBrief MapMailbox(
            List<ExchangeTreeNode> exchangeTreeNodes, long verificationToken, int mailboxCount)
        {
            // ToList forces the lazy node mapping here, so the mailbox brief holds a fixed list;
            // LoadedMailCount is taken from the mailboxCount argument.
            return new ExchangeMailboxBrief()
            {
                Items = MapTreeNodeList(exchangeTreeNodes).ToList(),
                VerificationToken = verificationToken,
                LoadedMailCount = mailboxCount
            };
        }

        public static IEnumerable<ExchangeTreeNodeBrief> MapTreeNodeList(
            List<ExchangeTreeNode> exchangeTreeNodes)
        {
            // Deferred like MapEmailList, and unlike the single-node Map from brief it copies
            // Expandable.
            return exchangeTreeNodes.Select(node => new ExchangeTreeNodeBrief
            {
                Count = node.Count,
                Expandable = node.Expandable,
                ItemId = MapBrief(node.ItemID),
                Name = node.Name,
                SubCount = node.SubCount,
            });
        }

        #endregion


        #region Map

        /// <summary>
        /// Reverse of the MapBrief overload above, copying the same three ID fields into the brief
        /// form.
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

        #endregion

    }
}
