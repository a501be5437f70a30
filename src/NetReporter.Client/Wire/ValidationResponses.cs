namespace NetReporter.Client.Wire;

/// <summary>
/// ADR-20260725-001: response shape of the portal's
/// <c>/api/v1/templates/{templateId}/data/validate</c> endpoint. Mirrors
/// <c>NetReporter.Portal.V1.TemplateValidationResultResponse</c> — the portal
/// owns the wire shape, and this client deserialises it with its own wire
/// record (same pattern as <see cref="NetReporter.Client.Wire.TemplateDetailResponse"/>).
/// </summary>
/// <param name="Success">Does this data validate?</param>
/// <param name="ErrorCount">Number of Error-severity diagnostics.</param>
/// <param name="WarningCount">Number of Warning-severity diagnostics.</param>
/// <param name="Diagnostics">Every diagnostic (errors and warnings), JSON-pointer located.</param>
internal sealed record TemplateValidationResultResponse(
    bool Success,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<TemplateValidationDiagnosticResponse> Diagnostics);

/// <summary>
/// ADR-20260725-001 / ADR-20260725-002: one localised diagnostic, wire shape of
/// the portal's <c>TemplateValidationDiagnosticResponse</c>. <paramref name="Code"/>
/// is an i18n key (<c>validate.{Code}</c>) the consumer resolves against the
/// client's own message catalogue; <paramref name="JsonPath"/> is a JSON Pointer
/// (RFC 6901) addressing the location in the submitted document.
/// <paramref name="NodeId"/> is the template node the issue is attributed to
/// (ADR-20260725-002 §7), or <see langword="null"/> for non-node diagnostics.
/// </summary>
internal sealed record TemplateValidationDiagnosticResponse(
    string Severity,
    string Message,
    string JsonPath,
    string Code,
    string? NodeId);

/// <summary>
/// Response shape of a template data check, with the binding diagnostics it raised.
/// </summary>
/// <param name="Success">Did the check complete?</param>
/// <param name="OutputLength">Length of the output in characters, on success; <see langword="null"/> otherwise.</param>
/// <param name="Error">Failure message, or <see langword="null"/> on success.</param>
/// <param name="BindingDiagnostics">The binding diagnostics reported for the data.</param>
/// <param name="BindingDiagnosticsOmitted">Number of binding diagnostics left out of <paramref name="BindingDiagnostics"/>.</param>
internal sealed record TemplateDataValidationResponse(
    bool Success,
    long? OutputLength,
    string? Error,
    IReadOnlyList<RenderBindingDiagnosticResponse> BindingDiagnostics,
    int BindingDiagnosticsOmitted = 0);
