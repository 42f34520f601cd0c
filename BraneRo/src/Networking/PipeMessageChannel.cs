using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BraneRo.Networking;

/// <summary>
/// Un message JSON par ligne (delimite par '\n') echange sur le pipe nominatif.
/// </summary>
public record PipeMessage(
    string Type,
    string? SessionId = null,
    TurnCredentials? Turn = null,
    SdpMessage? Sdp = null,
    IceCandidateMessage? Ice = null);

public static class PipeMessageChannel
{
    public static async Task EcrireAsync(Stream flux, PipeMessage message, CancellationToken ct = default)
    {
        // The trailing '\n' is the message delimiter; compact JSON escapes newlines inside
        // strings, so one message never spans two lines.
        string json = JsonSerializer.Serialize(message) + "\n";
        byte[] donnees = Encoding.UTF8.GetBytes(json);
        await flux.WriteAsync(donnees, ct);
        // Flushing lets the peer's ReadLineAsync see the line at once.
        await flux.FlushAsync(ct);
    }

    /// <summary>Lit le message suivant ; retourne null si le flux est ferme.</summary>
    public static async Task<PipeMessage?> LireAsync(StreamReader lecteur)
    {
        string? ligne = await lecteur.ReadLineAsync();
        // An empty or malformed line throws JsonException instead of returning null.
        return ligne == null ? null : JsonSerializer.Deserialize<PipeMessage>(ligne);
    }
}
