using System;
using Xunit;

/// <summary>
/// A test that runs the store's sessions. Their MoreLinq calls do not bind under dotnet test's host
/// for .NET Framework, which shares its own System.ValueTuple into the test domain, so the test is
/// skipped there; .ci/run runs it under plain Mono with xunit's console runner (trait Host=PlainMono).
/// </summary>
public sealed class PlainMonoFactAttribute : FactAttribute
{
    public PlainMonoFactAttribute()
    {
        if (Environment.GetCommandLineArgs()[0].IndexOf("testhost", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            Skip = "Under dotnet test's host the store's MoreLinq calls do not bind; .ci/run runs it under plain Mono.";
        }
    }
}
