/*
 * Holds a data contract reply: a completeness flag, a culture, an optional root field and two
 * nullable diagnostic lists.
 */
namespace NetReporter.Client.Wire;

internal sealed record DataContractResponse(
    bool IsComplete,
    string? TemplateName,
    string Culture,
    DataFieldResponse? Root,
    IReadOnlyList<TemplateValidationDiagnosticResponse>? Issues,
    IReadOnlyList<TemplateValidationDiagnosticResponse>? TemplateDiagnostics);
