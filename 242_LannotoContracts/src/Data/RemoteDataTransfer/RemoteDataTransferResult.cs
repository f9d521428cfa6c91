/*
 * A serializable result that pairs a result type with an error message, each stored in a private
 * backing field behind a plain get/set property.
 */
using System;

namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    [Serializable]
    public class RemoteDataTransferResult
    {
        private RemoteDataTransferResultType resultType;
        public RemoteDataTransferResultType ResultType
        {
            get { return resultType; }
            set { resultType = value; }
        }
        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// Sets ErrorMessage to an empty string rather than null, so callers can read it without a
        /// null check. The two-argument form stores whatever it is given, null included.
        /// </summary>
        public RemoteDataTransferResult(RemoteDataTransferResultType resultType)
        {
            this.resultType = resultType;
            errorMessage = "";
        }
        public RemoteDataTransferResult(RemoteDataTransferResultType resultType, string errorMessage)
        {
            this.resultType = resultType;
            this.errorMessage = errorMessage;
        }
    }
}
