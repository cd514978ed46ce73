using System.Text.Json.Serialization;
namespace Galretor.AiComicDrama;

/// <summary>
/// The one JSON object the node bootstrap reads from stdin as input.script and input.envelope.
/// </summary>
internal sealed record ExecutionRequest<TScript, TEnvelope>(
    [property: JsonPropertyName("script")] TScript Script,
    [property: JsonPropertyName("envelope")] TEnvelope Envelope);
