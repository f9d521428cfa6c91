/*
 * Exception that carries a controller's BaseResult together with an ErrorMessage.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System;

namespace Lannoto.Contracts.Data.Controllers
{
    public class ControllerException : Exception
    {
        public BaseResult BaseResult { get; set; }

        public ErrorMessage ErrorMessage { get; set; }

        /// <summary>
        /// Both values are stored as they are; the base exception gets no message text.
        /// </summary>
        public ControllerException(BaseResult baseResult, ErrorMessage errorMessage)
        {
            BaseResult = baseResult;
            ErrorMessage = errorMessage;
        }
    }
}
