/*
 * Trigger that carries a list of error messages.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Contracts.Data.EventHandling
{
    public class MessageEventTrigger : BaseEventTrigger
    {
        public List<ErrorMessage> ErrorMessages { get; set; }
    }
}
