using System;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    /// <summary>
    /// typical error data returned by Lannoto WAN Protocol.
    /// </summary>
    public class RemoteReturn
    {
        /// <summary>
        /// Both properties read and write the same private fields that the constructors set.
        /// </summary>
        public RemoteReturnResult ReturnResult
        {
            get { return returnResult; }
            set { returnResult = value; }
        }

        public string ReturnCode
        {
            get { return returnCode; }
            set { returnCode = value; }
        }

        /// <summary>
        /// The field initializers are overwritten by both constructors, so a constructed instance
        /// reports Success unless a caller passes another result.
        /// </summary>
        private RemoteReturnResult returnResult = RemoteReturnResult.Error;
        private string returnCode = String.Empty;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RemoteReturn()
        {
            returnCode = String.Empty;
            returnResult = RemoteReturnResult.Success;
        }

        /// <summary>
        /// In case the default result is not success, should be called first
        /// </summary>
        /// <param name="returnResult"></param>
        /// <param name="returnCode"></param>
        public RemoteReturn(RemoteReturnResult returnResult = RemoteReturnResult.Success, string returnCode = "")
        {
            this.returnCode = returnCode;
            this.returnResult = returnResult;
        }
    }
}
