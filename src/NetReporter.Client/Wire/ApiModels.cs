/*
 * Immutable records for JSON requests and responses about templates, data validation, ISDOC
 * composition, sample data and render jobs. Templates travel as JSON text, while data payloads are
 * kept as raw JSON elements.
 */
using System.Text.Json;

namespace NetReporter.Client.Wire;

/// <summary>
/// BindingDiagnostics may be null here, whereas IsdocComposeResponse declares both of its
/// diagnostic lists as non-nullable.
/// </summary>
internal sealed record RenderJobDetailResponse(
    Guid Id,
    string Status,
    IReadOnlyList<RenderBindingDiagnosticResponse>? BindingDiagnostics = null,
    int BindingDiagnosticsOmitted = 0);

internal sealed record TemplateToolsRequest(string TemplateJson, string? ValidationMode = null);
/// <summary>
/// Data is a JsonElement, so any JSON shape passes through without a typed model.
/// </summary>
internal sealed record TemplateDataValidationRequest(
    string TemplateJson,
    JsonElement Data,
    string? ValidationMode = null);
internal sealed record IsdocComposeRequest(
    string TemplateJson,
    JsonElement Data,
    string? ValidationMode = null);
internal sealed record IsdocComposeResponse(
    bool IsComposed,
    string? FileName,
    string? ContentBase64,
    string? Error,
    IReadOnlyList<TemplateValidationDiagnosticResponse> TemplateDiagnostics,
    IReadOnlyList<RenderBindingDiagnosticResponse> BindingDiagnostics,
    int BindingDiagnosticsOmitted = 0);
internal sealed record SampleDataRequest(string TemplateJson, SampleDataOptionsRequest? Options = null);
/// <summary>
/// Every option is nullable, so an option left unset stays null rather than taking a concrete value
/// such as zero or false.
/// </summary>
internal sealed record SampleDataOptionsRequest
{
    public int? ArrayItemCount { get; init; }

    public int? NestedArrayItemCount { get; init; }

    public string? Culture { get; init; }

    public string? ReferenceDate { get; init; }

    public bool? Indented { get; init; }
}
