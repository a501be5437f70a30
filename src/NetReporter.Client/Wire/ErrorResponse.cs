namespace NetReporter.Client.Wire;

/// <summary>Error body of every non-2xx answer of ReportServer.</summary>
internal sealed record ErrorResponse(
    string? Code,
    string? Message,
    IReadOnlyList<TemplateValidationDiagnosticResponse>? Diagnostics = null,
    Guid? RenderJobId = null);
