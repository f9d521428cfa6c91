/*
 * Renders an error message as a dictionary passed to the shared text renderer. The VM name and
 * GUID, operation type, severity and job id are always included; the items are added only when
 * there is at least one.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Providers.TracingLogProvider
{
  public class ErrorMessageRenderer : InstanceHolder, IRenderer<ErrorMessage>
  {
    public uint Precedence
    {
      get { return 200u; }
    }

    public void Render(ErrorMessage em, IndentedTextWriter writer)
    {
      var dict = new Dictionary<string, object>
      {
        {"VmName", em.VmName},
        {"VmGuid", em.VmGuid},
        {"OperationType", em.OperationType},
        {"Severity", em.Severity},
        {"JobId", em.JobId},
      };

      // A null or empty item list leaves the Items key out of the output.
      if (em.Items != null && em.Items.Any())
      {
        dict.Add("Items", em.Items);
      }

      textRenderer.Render(dict, writer);
    }
  }
}
