/*
 * Renders SshCommandException for tracing. It adds the exception's CommandOutcome to the fields
 * that the base exception renderer collects and registers with precedence 200.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;

using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.Ssh.Renderers {

    public sealed class SshCommandExceptionRenderer : ExceptionRenderer, IRenderer<SshCommandException> {
        public override uint Precedence => 200;

        protected override void PopulateExtraFields(Exception ex, IDictionary<string, object> exceptionFields) {
            base.PopulateExtraFields(ex, exceptionFields);

            // A direct cast, so any other exception type passed in throws InvalidCastException.
            var sshEx = (SshCommandException)ex;
            exceptionFields.Add("CommandOutcome", sshEx.CommandOutcome);
        }

        public new void Render(SshCommandException ex, IndentedTextWriter writer) {
            base.Render((Exception) ex, writer);
        }
    }
}
