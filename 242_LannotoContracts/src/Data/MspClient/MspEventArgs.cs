/*
 * Event arguments with no serialization attributes that combine two handling flags, an event type,
 * an untyped content list and an instruction response.
 */
namespace Lannoto.Contracts.Data.MspClient
{
    using System.Collections.Generic;
    using WelleRix.Contracts.Dto.InstructionResponses;

    public class MspEventArgs : System.EventArgs
    {
        public bool SendToAgentForFurtherProcessing { get; set; }

        public bool KeepResponseActive { get; set; }

        public MspEventType MspEventType { get; set; }

        /// <summary>
        /// Items are typed as object, so handlers must cast them. The list is null unless a raiser
        /// assigns it.
        /// </summary>
        public List<object> MspEventContent { get; set; }

        public InstructionResponse InstructionResponse { get; set; }
    }
}
