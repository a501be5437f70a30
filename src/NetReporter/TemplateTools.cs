/*
 * Defines the template tooling contract, covering template validation, data validation against a
 * template, data contract extraction, sample data generation and ISDOC composition, along with the
 * records these return. The validation and ISDOC methods default to Strict mode. Each result pairs
 * a success flag with diagnostics, plus counts, an error string or produced content. Results that
 * carry binding diagnostics also report how many were left out.
 */
using NetReporter.Bindings;
using NetReporter.Common;
using NetReporter.Template.DataContract;
using NetReporter.Template.Parsing;

namespace NetReporter;

/// <summary>Nástroje nad šablonou: validace šablony a dat, datový kontrakt, ukázková data a ISDOC.</summary>
public interface ITemplateTools
{
    /// <summary>Zvaliduje šablonu.</summary>
    Task<TemplateValidationResult> ValidateTemplateAsync(Stream templateStream, ParserValidationMode validationMode = ParserValidationMode.Strict, CancellationToken cancellationToken = default);

    /// <summary>Zvaliduje data proti šabloně.</summary>
    Task<TemplateDataValidationResult> ValidateDataAsync(Stream templateStream, Stream dataStream, ParserValidationMode validationMode = ParserValidationMode.Strict, CancellationToken cancellationToken = default);

    /// <summary>Vrátí datový kontrakt šablony.</summary>
    Task<TemplateDataContract> GetDataContractAsync(Stream templateStream, CancellationToken cancellationToken = default);

    /// <summary>Vygeneruje ukázková data podle datového kontraktu šablony.</summary>
    Task<TemplateSampleDataResult> GenerateSampleDataAsync(Stream templateStream, SampleDataOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>Sestaví fakturu ISDOC z mapování šablony a dat.</summary>
    Task<TemplateIsdocResult> ComposeIsdocAsync(Stream templateStream, Stream dataStream, ParserValidationMode validationMode = ParserValidationMode.Strict, CancellationToken cancellationToken = default);
}

/// <summary>
/// The error and warning counts are separate fields, next to the full diagnostic list.
/// </summary>
public sealed record TemplateValidationResult(bool Success, int ErrorCount, int WarningCount, IReadOnlyList<Diagnostic> Diagnostics);

public sealed record TemplateDataValidationResult(bool Success, long? OutputLength, string? Error, IReadOnlyList<BindingDiagnostic> BindingDiagnostics)
{
    /// <summary>
    /// Counts binding diagnostics not included in BindingDiagnostics; it is 0 unless set at
    /// creation.
    /// </summary>
    public int OmittedBindingDiagnostics { get; init; }
}

public sealed record TemplateSampleDataResult(bool IsComplete, string? Json, IReadOnlyList<Diagnostic> Issues, IReadOnlyList<Diagnostic> TemplateDiagnostics);

/// <summary>
/// FileName and Content are nullable, so callers check IsComposed and Error before using them.
/// </summary>
public sealed record TemplateIsdocResult(bool IsComposed, string? FileName, byte[]? Content, string? Error, IReadOnlyList<Diagnostic> TemplateDiagnostics, IReadOnlyList<BindingDiagnostic> BindingDiagnostics)
{
    public int OmittedBindingDiagnostics { get; init; }
}
