/*
 * Wire request for an ad hoc render that carries the template JSON text, data, an optional file
 * name and optional render options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Client.Wire;

internal sealed record AdHocRenderRequest(
    [property: JsonPropertyName("templateJson")] string TemplateJson,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("options")] RenderOptionsRequest? Options = null);
