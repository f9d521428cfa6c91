/*
 * Carries a QMP failure together with the reply and the command that caused it. The base message
 * is computed from these before the constructor body runs. The nested renderer adds the command
 * and reply to the rendered exception fields when they are present.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.Proxmox.Model.Qmp;

namespace Lannoto.Providers.Proxmox.Apis.QmpSupport;

/// <summary>
///     Represents errors that occur when interacting with Qmp sockets.
/// </summary>
public class QmpException : Exception, IRenderable
{
    public readonly Reply   Reply;
    public readonly Command Command;

    /// <summary>
    /// Picks the first available text, in this order: the reply's error description, then "Error
    /// executing &lt;name&gt;", then "Unknown failure". For example, with no reply and the command
    /// "query-status", the message is "Error executing query-status".
    /// </summary>
    public static string GetErrorMessage(Reply replyMessage, Command command) =>
        replyMessage?.Error?.Desc ?? (command?.CommandName != null ? "Error executing " + command.CommandName : null) ?? "Unknown failure";

    public QmpException(Reply reply = null, Command command = null) : base(GetErrorMessage(reply, command))
    {
        Reply   = reply;
        Command = command;
    }

    /// <summary>
    /// These accessors return null when there is no reply or the reply carries no error.
    /// </summary>
    public ErrorInfo Error     => Reply?.Error;
    public string    ErrorClass => Error?.Class;
    public string    ErrorDesc  => Error?.Desc;
    
    /// <summary>Writes the text representation of this item's state to an <see cref="IndentedTextWriter"/>.</summary>
    /// <param name="writer">An instance of <see cref="IndentedTextWriter"/>, in which to write this object's value.</param>
    public void RenderTo(IndentedTextWriter writer)
    {
        using var er = new QmpExceptionRenderer();
        er.Render(this, writer);
    }

    public sealed class QmpExceptionRenderer : ExceptionRenderer, IRenderer<QmpException>
    {
        public override uint Precedence => 200;

        /// <summary>
        /// The cast assumes the renderer is only given QmpException instances. Command and Reply
        /// are added only when non-null, so absent parts do not appear as empty fields.
        /// </summary>
        protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields)
        {
            base.PopulateExtraFields(ex, exceptionFields);
            var qmpException = (QmpException) ex;
            if (qmpException.Command != null)
                exceptionFields.Add(nameof(QmpException.Command), qmpException.Command);
            if (qmpException.Reply != null)
                exceptionFields.Add(nameof(QmpException.Reply), qmpException.Reply);
        }

        public void Render(QmpException ex, IndentedTextWriter writer)
        {
            base.Render(ex, writer);
        }
    }
}
