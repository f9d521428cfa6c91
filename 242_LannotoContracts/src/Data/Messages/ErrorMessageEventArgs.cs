/*
 * Event data for a batch of error messages. The constructor copies the sequence into a new list,
 * and a null sequence throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Data.Messages
{
    public class ErrorMessageEventArgs : EventArgs
    {
        public List<ErrorMessage> ErrorMessages { get; set; }

        public ErrorMessageEventArgs(IEnumerable<ErrorMessage> errorMessages)
        {
            this.ErrorMessages = errorMessages.ToList();
        }
    }

    public delegate void ErrorMessageEventHandler(object sender, ErrorMessageEventArgs e);
}
