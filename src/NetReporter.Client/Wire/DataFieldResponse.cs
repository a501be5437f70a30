namespace NetReporter.Client.Wire;

/// <summary>
/// A template's fields as a hierarchical tree — wire shape of the portal's
/// <c>DataFieldResponse</c>. Mirrors the design-time contract (ADR-20260723-003):
/// <paramref name="Path"/> is the rfc6901-escaped JSON Pointer into the
/// template's data model, <paramref name="Kind"/> a lowercase
/// <c>DataKind</c> name, and <paramref name="KindSource"/> is
/// <c>"annotated"</c> or <c>"inferred"</c>.
/// </summary>
internal sealed record DataFieldResponse(
    string Name,
    string Path,
    string Kind,
    string KindSource,
    string? Hint,
    string? Format,
    IReadOnlyList<DataFieldResponse> Properties,
    DataFieldResponse? Items,
    IReadOnlyList<string> UsedAt,
    IReadOnlyList<string> ExampleValues);
