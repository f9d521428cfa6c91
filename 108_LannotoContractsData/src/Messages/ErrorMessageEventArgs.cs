/*
 * Event data for ErrorMessageEventHandler. The constructor copies the given sequence into a new
 * list, so later changes to the source do not show up in it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Data.Messages
{
    public delegate void ErrorMessageEventHandler(object sender, ErrorMessageEventArgs e);

    public class ErrorMessageEventArgs : System.EventArgs
    {
        public List<ErrorMessage> ErrorMessages { get; set; }

        public ErrorMessageEventArgs(IEnumerable<ErrorMessage> errorMessages)
        {
            ErrorMessages = errorMessages.ToList();
        }
    }
}
