/*
 * Accumulates HTML e-mail text in a StringBuilder and writes the body of an operation notification
 * from an AosCopyNotifInfo. Derived templates call Write and WriteOperation in the order the mail
 * should read; the text only grows.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lannoto.PhysicalBackup.Providers.Notifications.Templates
{
    /// <summary>
    /// Base of the e-mail templates: the text being built and culture-aware formatting of values.
    /// </summary>
    public class AosCopyNotifBase
    {
        private StringBuilder generationEnvironment;

        protected StringBuilder GenerationEnvironment
        {
            // Created on first use, so writing works without the setter; after a builder is
            // assigned, later writes append to it.
            get => generationEnvironment ?? (generationEnvironment = new StringBuilder());
            set => generationEnvironment = value;
        }

        public ToStringInstanceHelper ToStringHelper { get; } = new ToStringInstanceHelper();

        public void Write(string textToAppend)
        {
            if (!string.IsNullOrEmpty(textToAppend))
            {
                GenerationEnvironment.Append(textToAppend);
            }
        }

        /// <summary>
        /// The body shared by the operation e-mails: machine and time, the outcome, the timings and
        /// sizes of a successful run or the error of a failed one, and the time zone.
        /// </summary>
        protected void WriteOperation(string operation, AosCopyNotifInfo info, bool showBackupSizes)
        {
            Write("\r\n<p>\r\n  Raised for: <b>" + ToStringHelper.ToStringWithCulture(Environment.MachineName) + "</b></p>\r\n<p>\r\n    Time: <b>");
            // DateTime.Now.ToString() is formatted with the thread's current culture, and
            // ToStringWithCulture leaves a string as it is, so FormatProvider does not affect the
            // time.
            Write(ToStringHelper.ToStringWithCulture(DateTime.Now.ToString()) + "</b> <br>\r\n");
            if (info.Success)
            {
                Write("<span style=\"color:#5ebd5e\"><b>INFO</b> Successful " + operation + "</span>");
            }
            else
            {
                // Aborted is checked only when Success is false, so the red line reads Aborted for
                // an aborted run and CRITICAL Failed otherwise.
                Write(info.Aborted ? "<span style=\"color:#e66454\">Aborted " + operation + "</span>"
                    : "<span style=\"color:#e66454\"><strong>CRITICAL</strong> Failed " + operation + "</span>");
            }

            Write("</p>\r\n\r\n<p>\r\n");
            if (info.Success)
            {
                Write("Started at " + info.StartTimestamp + " and ended at " + info.EndTimestamp + " (duration: " + info.Duration + ").\r\n<br>\r\n");
                // showBackupSizes picks the changed and compressed sizes; otherwise the original
                // size is shown, labelled as restored.
                Write(showBackupSizes ? "Backup Size: " + info.ChangedSize + " compressed to " + info.CompressedSize + ".\r\n"
                    : "Restored Size: " + info.OriginalSize + ".\r\n");
                // On success, ErrorInfo and then each extended error are listed, leaving out null
                // and empty entries, so a success with warnings still shows its messages.
                foreach (var error in new[] { info.ErrorInfo }.Concat(info.ExtendedErrors).Where(e => !string.IsNullOrEmpty(e)))
                {
                    Write("<br>\r\n" + ToStringHelper.ToStringWithCulture(error) + "\r\n");
                }
            }
            else
            {
                // ToStringWithCulture throws on null, so ErrorInfo and TimeZoneInfo must be set;
                // FromResultEntry sets ErrorInfo to at least an empty string.
                Write("Error: " + ToStringHelper.ToStringWithCulture(info.ErrorInfo) + "\r\n");
            }

            Write("</p>\r\n\r\n<hr>\r\n\r\n<p>\r\n  <i>* Dates and time are in " + ToStringHelper.ToStringWithCulture(info.TimeZoneInfo) + "</i>\r\n</p>\r\n");
        }

        /// <summary>
        /// Formats values with the template's culture (the invariant culture unless set).
        /// </summary>
        public class ToStringInstanceHelper
        {
            public IFormatProvider FormatProvider { get; set; } = CultureInfo.InvariantCulture;

            public string ToStringWithCulture(object objectToConvert)
            {
                if (objectToConvert == null)
                {
                    throw new ArgumentNullException(nameof(objectToConvert));
                }

                // Convertible values such as numbers and dates use FormatProvider, so 1.5 gives
                // "1.5" under the invariant culture; other objects use their own ToString.
                return objectToConvert is IConvertible convertible ? convertible.ToString(FormatProvider) : objectToConvert.ToString();
            }
        }
    }
}
