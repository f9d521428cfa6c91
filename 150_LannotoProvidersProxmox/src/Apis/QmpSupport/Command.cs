/*
 * Builds one QMP command as a dictionary and serializes it to JSON. The dictionary holds the
 * command name under "execute", or under "exec-oob" for out-of-band commands. It holds the
 * arguments under "arguments" only when some are given, and it always holds an id. The id is
 * either supplied by the caller or generated from a process-wide counter. ToJson, the implicit
 * string conversion and RenderTo all read that same dictionary.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.CoreStuff.Model.Qmp;

namespace Lannoto.Providers.Proxmox.Apis.QmpSupport;

/// <summary>
///     QMP (QEMU Machine protocol) command.
/// </summary>
public class Command : IRenderable
{
    #region fields

    /// <summary>
    /// Shared by every instance and advanced with Interlocked.Increment, so generated ids do not
    /// repeat within a process even across threads; the first generated id is "&lt;#1#&gt;".
    /// </summary>
    private static                    long                      _sequence;
    private                           Dictionary<string, object> _command;
    private readonly                  string                     _commandKey;
    public readonly                   string Id;

    #endregion fields

    #region construction       

    public Command(string commandName, object argument = null, string id = null, bool oob = false)
    {
        _command                    = new();
        // IsOutOfBand and CommandName both depend on this key, so it must be chosen before the
        // name is stored under it.
        _commandKey                 = oob ? Literals.ExecuteOob : Literals.Execute;
        _command[_commandKey] = commandName;
        // A null argument leaves the "arguments" key out entirely. Otherwise the argument is
        // serialized to a JsonElement right away, so later changes to the passed object do not
        // reach the command.
        if (argument != null)
            // Biggest reason for argument as an object is so I can exclude empty dictionaries or do what the caller needs to do
            _command[Literals.Arguments] = JsonSerializer.SerializeToElement(argument, QmpModelContext.JsonSerializerOptions);


        // An empty string counts as no id, so the caller gets a generated one.
        Id = string.IsNullOrEmpty(id)
                 ?
                 FormattableString.Invariant($"<#{Interlocked.Increment(ref _sequence)}#>")
                 : id;

        _command[Literals.Id] = Id;
    }

    /// <summary>
    /// A null or empty dictionary is turned into null, so the command carries no "arguments" key
    /// rather than an empty object.
    /// </summary>
    public Command(string commandName, Dictionary<string, object> arguments, string id = null, bool oob = false) : this(commandName, argument: arguments == null || !arguments.Any() ? null : arguments, id, oob)
    {
        
    }

    #endregion construction

    #region properties

    public bool IsOutOfBand                 => _commandKey == Literals.ExecuteOob;
    public string CommandName               => _command[_commandKey].ToString();


    #endregion properties

    #region methods

    public override string ToString() => "Command " + CommandName;
    
    public string ToJson() => JsonSerializer.Serialize(_command, QmpModelContext.JsonSerializerOptions);

    public void RenderTo(IndentedTextWriter writer)
    {
        using var dr = new DictionaryRenderer();
        dr.Render(_command, writer);
    }


    /// <summary>
    /// A null command converts to a null string instead of throwing.
    /// </summary>
    public static implicit operator string(Command command) => command?.ToJson();

    #endregion methods

    #region terms & conditions

    public static class Literals
    {
        public const string Execute    = "execute";
        public const string ExecuteOob = "exec-oob";
        public const string Arguments  = "arguments";
        public const string Id         = "id";
    }

    #endregion terms & conditions
}
