using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// One line of the host plugin's socket protocol: the message id (the step, such as
/// "backup_init"), whether it asks or answers, and the step's payload as JSON.
/// </summary>
public sealed class Message
{
    [JsonPropertyName("msg-id")]
    public string MsgId { get; set; }

    [JsonPropertyName("flow")]
    public MessageFlow Flow { get; set; }

    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; set; }

    public Message()
    {
    }

    /// <summary>
    /// A null payload travels as JSON null.
    /// </summary>
    public Message(string msgId, object payload, MessageFlow flow)
    {
        MsgId = msgId;
        Flow = flow;
        Payload = payload == null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType());
    }

    public static Message Deserialize(string line)
    {
        return JsonSerializer.Deserialize<Message>(line) ?? throw new InvalidDataException("Empty message");
    }

    /// <summary>
    /// A missing or null payload gives default(T).
    /// </summary>
    public T DeserializePayload<T>()
    {
        if (Payload is not { } payload || payload.ValueKind == JsonValueKind.Null)
        {
            return default;
        }

        return payload.Deserialize<T>();
    }

    /// <summary>
    /// One line of JSON, without line ending.
    /// </summary>
    public string Serialize()
    {
        return JsonSerializer.Serialize(this);
    }
}
