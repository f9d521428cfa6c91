/*
 * Holds a set of keyed partition components and converts them to and from a compact
 * brace-delimited text form. AddComponent is the single entry point that validates and normalizes
 * each value before it reaches the sorted map, and the AosBackup and EntityType properties and
 * Decode all route through it. Default values (AosBackup false, EntityType VirtualMachine) are
 * never stored, so the property getters treat an absent key as that default and Encode leaves it
 * out. Decode reverses Encode's escaping and rebuilds the map one key at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Lannoto.Contracts.Data.DataTransfer.Dedup.Versions;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;


namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
  public class Partition
  {
    /// <summary>
    /// These numeric values are the keys Encode writes, and the SortedDictionary orders entries by
    /// them, so ClusterId (0) is always written before VmId (1), AosBackup (2) and EntityType (3).
    /// </summary>
    public enum Component : uint
    {
      ClusterId,
      VmId,
      AosBackup,

      EntityType
    }

    private const string TrueString = "true";

    private const string FalseString = "false";

    private readonly SortedDictionary<Component, string> components = new SortedDictionary<Component, string>();

    public bool AosBackup
    {
      get
      {
        return components.TryGetValue(Component.AosBackup, out string boolAsStr)
               && bool.Parse(boolAsStr);
      }
      set
      {
        // The entry is removed first because AddComponent ends in SortedDictionary.Add, which
        // throws on a key that is already present; setting false then leaves the key absent.
        components.Remove(Component.AosBackup);
        AddComponent(Component.AosBackup, value);
      }
    }

    public EntityIdentifier.EntityTypes EntityType
    {
      get
      {
        if (components.TryGetValue(Component.EntityType, out string entityType))
        {
          // The stored text is the enum's byte value written as a decimal number, so the value 3
          // is stored as "3".
          return (EntityIdentifier.EntityTypes)(byte)int.Parse(entityType);
        }

        // An absent key stands for VirtualMachine, because AddComponent drops that value instead
        // of storing it.
        return EntityIdentifier.EntityTypes.VirtualMachine;
      }
      set
      {
        components.Remove(Component.EntityType);
        AddComponent(Component.EntityType, ((byte)value).ToString());
      }
    }

    public void AddComponent(Component key, bool value)
    {
      AddComponent(key, value: value ? TrueString : FalseString);
    }

    /// <summary>
    /// Adding a key that is already present makes Add throw, so the setters above remove the key
    /// first.
    /// </summary>
    public void AddComponent(Component key, string value)
    {
      switch (key)
      {
        case Component.ClusterId:
        case Component.VmId:
        {
          if (value == null)
          {
            throw new ArgumentNullException(nameof(value), $"Invalid null {key.ToString()}");
          }

          // Lowercasing makes IDs that differ only in case store and encode identically.
          value = value.ToLowerInvariant();
          break;
        }

        case Component.AosBackup:
        {
          if (value == FalseString)
          {
            // False is not stored, so a partition built with AosBackup false encodes the same as
            // one built without it.
            return;
          }

          if (value != TrueString)
          {
            throw new ArgumentNullException(nameof(value), $"Invalid null {key.ToString()}");
          }

          break;
        }

        case Component.EntityType:
        {
          if (value == null)
          {
            throw new ArgumentNullException(nameof(value), $"Invalid null {key.ToString()}");
          }

          var enumValue = (EntityIdentifier.EntityTypes)(byte)int.Parse(value);
          if (!Enum.IsDefined(typeof(EntityIdentifier.EntityTypes), enumValue))
          {
            throw new ArgumentNullException(nameof(value), $"Invalid enum {key.ToString()}");
          }

          if (enumValue == EntityIdentifier.EntityTypes.VirtualMachine)
          {
            // The default entity type is dropped so that it never appears in the encoded form.
            return;
          }
          break;
        }

        default:
          throw new InvalidOperationException($"{key} is not supported");
      }
      components.Add(key, value);
    }

    /// <summary>
    /// Example: ClusterId "ABC" and AosBackup true encode as {0:"abc",2:"true"}. A partition with
    /// no components encodes as an empty string, not as {}.
    /// </summary>
    public string Encode()
    {
      if (components.Count == 0)
      {
        return string.Empty;
      }

      var encoded = new StringBuilder();
      encoded.Append('{');

      bool first = true;
      foreach (var keyValuePair in components)
      {
        if (!first)
        {
          encoded.Append(',');
        }

        encoded.Append((uint)keyValuePair.Key);

        if (keyValuePair.Value == null)
        {
          encoded.Append(":null");
          first = false;
          continue;
        }

        encoded.Append(":\"");

        // Backslashes are doubled before quotes are escaped, so the backslash added in front of a
        // quote is not doubled again; a"b becomes a\"b.
        string escapedValue = keyValuePair.Value
          .Replace(@"\", @"\\")
          .Replace(@"""", @"\""");

        encoded.Append(escapedValue);
        encoded.Append('"');

        first = false;
      }

      encoded.Append('}');

      return encoded.ToString();
    }

    public override string ToString()
    {
      return Encode();
    }

    /// <summary>
    /// Each pass of the loop parses one key:"value" or key:null pair and hands it to AddComponent,
    /// so every value goes through the same validation as a direct add. A key that has no Component
    /// member reaches AddComponent's default case.
    /// </summary>
    public static Partition Decode(string encodedValue)
    {
      var partition = new Partition();

      string trim = encodedValue.Trim();

      if (encodedValue.Length == 0)
      {
        return partition;
      }

      if (!trim.StartsWith("{"))
      {
        throw new ArgumentException("Encoded partition start delimiter is incorrect");
      }

      if (!trim.EndsWith("}"))
      {
        throw new ArgumentException("Encoded partition end delimiter is incorrect");
      }

      string encoded = trim.Substring(1, trim.Length - 2);

      var start = 0;
      while (start < encoded.Length)
      {
        int end = encoded.IndexOf(':', start);
        if (end <= 0)
        {
          throw new InvalidOperationException($"Unable to find Key Value separator for Index:: {start} Values:: {encoded}");
        }

        // After the first pair, start points just past the previous value's closing quote, so it
        // is moved past the next comma to the beginning of the key.
        if (start > 0)
        {
          start = encoded.IndexOf(',', start);
          if (start < 0)
          {
            throw new InvalidOperationException("Comma separator not found");
          }
          start++;
        }

        string encodedKey = encoded.Substring(start, end - start).Trim();

        if (!uint.TryParse(encodedKey, out uint key))
        {
          throw new InvalidCastException($"Encoded Key is incorrect: {encodedKey}");
        }
        
        var partitionDelimiters = new[] {'"', ':'};

        var valueStart = end + 1;
        var delimiterIndex = encoded.IndexOfAny(partitionDelimiters, valueStart);

        string partitionDelimiter;
        if (delimiterIndex < 0)
        {
          partitionDelimiter = ":";
        }
        else
        {
          // Only whitespace may come before the first quote or colon. If that delimiter is a
          // quote, the value is quoted; any other text makes the substring longer than one
          // character, and the pair is then parsed as unquoted.
          partitionDelimiter = encoded.Substring(valueStart, delimiterIndex + 1 - valueStart).Trim();
          if (partitionDelimiter.Length > 1)
          {
            partitionDelimiter = ":";
          }
        }

        if (partitionDelimiter.Equals(":"))
        {
          var valueEnd = encoded.IndexOf(',', valueStart);
          if (valueEnd < 0)
          {
            valueEnd = encoded.Length;
          }


          // An unquoted value is accepted only when it is the word null, in any letter case.
          var encodedNullValue = encoded.Substring(valueStart, valueEnd - valueStart).Trim();

          if (encodedNullValue.Equals("null", StringComparison.InvariantCultureIgnoreCase))
          {
            partition.AddComponent((Component) key, value: null);
          }
          else
          {
            throw new InvalidCastException($"Incorrect null value found: {encodedNullValue}");
          }

          start = valueEnd + 1;
          continue;
        }

        // The search starts one character after valueStart so that it skips the opening quote.
        int qm2 = encoded.IndexOf('"', valueStart + 1);
        string qmString = encoded.Substring(valueStart, qm2 + 1 - valueStart).Trim();

        // An escaped quote is not the end of the value, so extend to the next quote until the
        // closing quote is no longer escaped.
        while (EndsWithEscapedQuote(qmString))
        {
          int qm = encoded.IndexOf('"', qm2 + 1);
          if (qm < 0)
          {
            break;
          }

          qmString = encoded.Substring(valueStart, qm + 1 - valueStart).Trim();
          qm2 = qm;
        }

        if (!qmString.StartsWith("\""))
        {
          throw new ArgumentException("Encoded partition value start delimiter is incorrect: " + qmString);
        }

        if (!qmString.EndsWith("\""))
        {
          throw new ArgumentException("Encoded partition value end delimiter is incorrect: " + qmString);
        }

        // Unescaping runs in the reverse order of Encode, so \" becomes " and \\ becomes \.
        string valueString = qmString.Substring(1, qmString.Length - 2)
          .Replace(@"\\", @"\")
          .Replace(@"\""", @"""");

        partition.AddComponent((Component) key, valueString);

        start = qm2 + 1;
      }

      return partition;
    }

    /// <summary>
    /// Counts the run of backslashes just before the final character. An odd count means that quote
    /// is escaped: "a\" has 1 and is escaped, while "a\\" has 2 and closes the value.
    /// </summary>
    private static bool EndsWithEscapedQuote(string value)
    {
      int backslashes = 0;
      for (int i = value.Length - 2; i >= 0 && value[i] == '\\'; i--)
      {
        backslashes++;
      }

      return backslashes % 2 == 1;
    }
  }
}
