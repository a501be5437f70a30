/*
 * Holds a sample data reply: a completeness flag, optional JSON text and two nullable diagnostic
 * lists.
 */
namespace NetReporter.Client.Wire;

internal sealed record SampleDataResponse(
    bool IsComplete,
    string? Json,
    IReadOnlyList<TemplateValidationDiagnosticResponse>? Issues,
    IReadOnlyList<TemplateValidationDiagnosticResponse>? TemplateDiagnostics);
