using System;
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications.Templates
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.TextTemplating", "16.0.0.0")]
    public class AosCopyNotif : AosCopyNotifBase
    {
        private readonly AosCopyNotifInfo aosNotifInfo;

        public virtual string TransformText()
        {
            this.Write("\r\n<p>\r\n  Raised for: <b>");
            this.Write(this.ToStringHelper.ToStringWithCulture(Environment.MachineName));
            this.Write("</b></p>\r\n</p>\r\n<p>\r\n    Time: <b>");
            this.Write(this.ToStringHelper.ToStringWithCulture(DateTime.Now.ToLocalTime().ToString()));
            this.Write("</b> <br>\r\n\r\n\t");

            if (aosNotifInfo.Success)
            {
                this.Write("\t\t\t\t<span style=\"color:#5ebd5e\"><b>INFO</b> Successful offsite copy</span>\r\n\t\t\t");
            }
            else
            {
                this.Write("\t\t\t\t<span style=\"color:#e66454\">\r\n\t\t\t\t\t");
                if (aosNotifInfo.Aborted)
                {
                    this.Write("\t\t\t\t\t\tAborted Offsite Copy</span>\r\n\t\t\t\t\t");
                }
                else
                {
                    this.Write("\t\t\t\t\t\t<strong>CRITICAL</strong> Failed Offsite Copy</span>\r\n\t\t\t\t\t");
                }
                this.Write("\t\t\t");
            }
            this.Write("</p>\r\n\r\n<p>\r\n\t");

            if (aosNotifInfo.Success)
            {
                this.Write("\r\n\t\t\tOffsite copy started at ");
                this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.StartTimestamp));
                this.Write(" and ended at ");
                this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.EndTimestamp));
                this.Write(" (duration: ");
                this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.Duration));
                this.Write(").\r\n\t\t\t<br>\r\n\t\t\tBackup Size: ");
                this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.ChangedSize));
                this.Write(" compressed to ");
                this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.CompressedSize));
                this.Write(".\r\n\t\t\t\r\n\t\t\t");
                if (!string.IsNullOrEmpty(aosNotifInfo.ErrorInfo))
                {
                    this.Write("\t\t\t\t");
                    this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.ErrorInfo));
                    this.Write("\r\n\t\t\t\t");
                }
                foreach (string extendedError in aosNotifInfo.ExtendedErrors)
                {
                    this.Write("\t\t\t\t");
                    this.Write(this.ToStringHelper.ToStringWithCulture(extendedError));
                    this.Write("\r\n\t\t\t\t<br>\r\n\t\t\t\t");
                }
            }
            else
            {
                this.Write("\t\t\tError: ");
                this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.ErrorInfo));
                this.Write("\r\n\t\t\t");
            }

            this.Write("</p>\r\n\r\n<hr>\r\n\r\n<p>\r\n  <i>* Dates and time are in ");
            this.Write(this.ToStringHelper.ToStringWithCulture(aosNotifInfo.TimeZoneInfo));
            this.Write("</i>\r\n</p>\r\n");
            return this.GenerationEnvironment.ToString();
        }

        public AosCopyNotif(ResultEntry resultEntry)
        {
            this.ResultEntry = resultEntry;

            string errorInfoToShow = "";
            if (!string.IsNullOrEmpty(resultEntry.DbErrorText))
            {
                try
                {
                    errorInfoToShow = resultEntry.DbErrorText.ToErrorInfo().Resolve().Message;
                }
                catch
                {
                    errorInfoToShow = resultEntry.DbErrorText;
                }
            }


            List<string> extendedErrorsToShow = new List<string>();
            if (resultEntry.ExtendedErrors != null)
            {
                foreach (string error in resultEntry.ExtendedErrors)
                {
                    string errorInfo = "";
                    try
                    {
                        errorInfo = error.ToErrorInfo().Resolve().Message;
                    }
                    catch
                    {
                        errorInfo = error;
                    }
                    extendedErrorsToShow.Add(errorInfo);
                }
            }

            var isSuccess = resultEntry.Result == ResultType.Successful || resultEntry.Result == ResultType.SuccessfulWithWarnings;
            var isAborted = resultEntry.Result == ResultType.Aborted;

            aosNotifInfo = new AosCopyNotifInfo
            {
                Success = isSuccess,
                Aborted = isAborted,
                ErrorInfo = errorInfoToShow,
                ExtendedErrors = extendedErrorsToShow,
                StartTimestamp = resultEntry.OperationTimeStamp.ToLocalTime().ToString(),
                EndTimestamp = resultEntry.OperationTimeStamp.ToLocalTime().AddSeconds(resultEntry.Duration).ToString(),
                Duration = Utilities.GetReadableTimespan(resultEntry.Duration),
                ChangedSize = Utilities.GetReadableSize(resultEntry.ChangedBytes),
                CompressedSize = Utilities.GetReadableSize(resultEntry.CompressedSize),
                TimeZoneInfo = TimeZoneInfo.Local.DisplayName
            };
        }

        public ResultEntry ResultEntry { get; }
    }
}
