using NetReporter.Bindings;
using NetReporter.Template.Parsing;

namespace NetReporter.Runtime.Abstractions;

/// <summary>Renderer šablony: ze šablony a dat vyrobí výstupní dokument.</summary>
public interface IReportRenderer
{
    /// <summary>Vyrenderuje šablonu s daty do dokumentu ve výchozím formátu.</summary>
    Task<Stream> RenderAsync(Stream templateStream, Stream dataStream, CancellationToken cancellationToken = default);
}

/// <summary>Pozorovatel průběhu renderovací pipeline (fáze, trvání, chyby). Implementuje ho volající.</summary>
public interface IReportPipelineObserver
{
    void OnPipelineStarted(ReportPipelineContext context);

    void OnParseStarted(ReportPipelineContext context);

    void OnParseCompleted(ReportPipelineContext context, ParseCompletedContext parse);

    void OnRenderStarted(ReportPipelineContext context);

    void OnRenderCompleted(ReportPipelineContext context, RenderCompletedContext render);

    void OnError(ReportPipelineContext context, PipelineError error);
}

/// <summary>Jeden běh pipeline.</summary>
public sealed class ReportPipelineContext(string id, DateTimeOffset createdAt)
{
    public string Id { get; } = id;

    public DateTimeOffset CreatedAt { get; } = createdAt;
}

public sealed record ParseCompletedContext(TimeSpan Elapsed, int NodeCount);

public sealed record RenderCompletedContext(TimeSpan Elapsed, long ByteLength)
{
    public IReadOnlyList<BindingDiagnostic> BindingDiagnostics { get; init; } = [];

    public int OmittedBindingDiagnostics { get; init; }
}

/// <summary>Chyba pipeline: fáze (<c>Parse</c>, <c>Init</c>, <c>Render</c>), výjimka, kategorie a kód <c>NRP-PIPE-…</c>.</summary>
public sealed record PipelineError(string Stage, Exception Exception, TimeSpan Elapsed, PipelineErrorCategory Category, string Code)
{
    public IReadOnlyList<BindingDiagnostic> BindingDiagnostics { get; init; } = [];

    public int OmittedBindingDiagnostics { get; init; }
}

public enum PipelineErrorCategory
{
    Parse,
    Init,
    Render,
    Cancellation
}

/// <summary>Dokument má víc stránek, než dovoluje <see cref="RenderOptions.MaxPages"/>.</summary>
public sealed class RenderPageLimitExceededException(string message) : Exception(message);

/// <summary>Výstupní formát; obrazové formáty (Svg až Jpeg) tvoří jeden souvislý rozsah.</summary>
public enum RenderFormat
{
    Pdf,
    Svg,
    Png,
    Webp,
    Jpeg
}

public enum PdfConformance
{
    None,
    Pdf21ISO,
    PdfA3
}

public enum ImageQuality
{
    Original,
    Normal,
    Low
}

/// <summary>Vztah přílohy PDF k dokumentu (AFRelationship).</summary>
public enum PdfAttachmentRelationship
{
    Unspecified,
    Source,
    Data,
    Alternative,
    Supplement
}

/// <summary>Soubor vložený do PDF.</summary>
public sealed record PdfAttachment(
    string FileName,
    ReadOnlyMemory<byte> Content,
    string? MimeType = null,
    string? Description = null,
    PdfAttachmentRelationship Relationship = PdfAttachmentRelationship.Unspecified);

/// <summary>Šifrování PDF; nevyplněné volby nechává na rendereru.</summary>
public sealed class PdfEncryption
{
    public string? UserPassword { get; set; }

    public string? OwnerPassword { get; set; }

    public bool? AllowPrinting { get; set; }

    public bool? AllowContentExtraction { get; set; }

    public bool? AllowFillingForms { get; set; }

    public bool? AllowModification { get; set; }

    public bool? AllowAnnotation { get; set; }

    public bool? AllowAssembly { get; set; }

    public bool? EncryptMetadata { get; set; }
}

/// <summary>Politika přístupu ke zdrojům lokálního rendereru; její volby patří lokálnímu rendereru.</summary>
public sealed class ResourcePolicy
{
}

/// <summary>Volby renderu.</summary>
public sealed class RenderOptions
{
    public RenderFormat Format { get; set; } = RenderFormat.Pdf;

    public bool RenderBindingsAsExpressions { get; set; }

    public bool DebugMode { get; set; }

    public int MaxPages { get; set; } = 500;

    public int MaxBindingDiagnostics { get; set; } = 100;

    public ParserValidationMode ValidationMode { get; set; } = ParserValidationMode.None;

    public string? Watermark { get; set; }

    public PdfConformance PdfConformance { get; set; } = PdfConformance.None;

    public IReadOnlyList<PdfAttachment>? Attachments { get; set; }

    public bool? EmbedData { get; set; }

    public bool? EmbedIsdoc { get; set; }

    public PdfEncryption? Encryption { get; set; }

    public int ImageDpi { get; set; } = 150;

    public ImageQuality ImageQuality { get; set; } = ImageQuality.Normal;

    /// <summary>Ikony podle názvu (SVG).</summary>
    public IReadOnlyDictionary<string, string>? Icons { get; set; }

    public ResourcePolicy? ResourcePolicy { get; set; }

    /// <summary>Obsah zdroje <c>asset:id</c> podle jeho id.</summary>
    public Func<string, CancellationToken, Task<Stream?>>? ResourceResolver { get; set; }

    /// <summary>Diagnostiky bindingů a počet vynechaných, po renderu i po jeho selhání.</summary>
    public Action<IReadOnlyList<BindingDiagnostic>, int>? OnBindingDiagnostics { get; set; }
}

/// <summary>Kontroly voleb renderu společné lokálnímu i vzdálenému renderu.</summary>
public static class RenderOptionsValidator
{
    public static void Validate(RenderOptions options, RenderFormat format)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Enum.IsDefined(format))
            throw new ArgumentOutOfRangeException(nameof(format), format, "Neznámý výstupní formát.");
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaxPages, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(options.MaxBindingDiagnostics);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.ImageDpi, 1);
        if (format != RenderFormat.Pdf
            && (options.PdfConformance != PdfConformance.None || options.Attachments is { Count: > 0 }
                || options.Encryption is not null || options.EmbedData == true || options.EmbedIsdoc == true))
        {
            throw new ArgumentException(
                $"Volby PDF (PdfConformance, Attachments, Encryption, EmbedData, EmbedIsdoc) nejdou použít s formátem {format}.",
                nameof(options));
        }
    }
}
