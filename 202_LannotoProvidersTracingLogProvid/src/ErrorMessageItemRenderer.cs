/*
 * Renders an error message item as a dictionary passed to the shared text renderer. The error code
 * is always included; the parameters are added only when there is at least one.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Providers.TracingLogProvider
{
  public class ErrorMessageItemRenderer : InstanceHolder, IRenderer<ErrorMessageItem>
  {
    public uint Precedence
    {
      get { return 200u; }
    }

    public void Render(ErrorMessageItem emi, IndentedTextWriter writer)
    {
      var dict = new Dictionary<string, object>
      {
        {"ErrorCode", emi.ErrorCode},
      };

      // A null or empty parameter list leaves the key out, so no empty entry is printed.
      if (emi.ErrorParameters != null && emi.ErrorParameters.Any())
      {
        dict.Add("ErrorParameters", emi.ErrorParameters);
      }

      textRenderer.Render(dict, writer);
    }
  }
}
