/*
 * Renders a report template on a remote report server over HTTP and returns the result as a
 * stream, as SVG page strings or as image page byte arrays. Every public overload fills in the
 * constructor's observer or default options and funnels into one private execution method. That
 * method reads both input streams as text, parses the data as JSON, posts an ad-hoc request and
 * reads either raw document bytes or a paged JSON body. Around the request it drives the pipeline
 * observer through start, parse, render and completion or error events. On success or failure it
 * hands binding diagnostics to the optional callback, fetching them from the render job detail
 * when the response carries only a count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetReporter.Bindings;
using NetReporter.Client.Internal;
using NetReporter.Client.Wire;
using NetReporter.Runtime.Abstractions;
using NetReporter.Template.Parsing;

namespace NetReporter.Client;

/// <summary>
/// Renderuje šablonu na vzdáleném NetReporter.Server API a vrací výsledek jako běžný
/// <see cref="Stream"/> — spotřebitele tak přepínají mezi lokálním (<c>NetReporter.Runtime</c>)
/// a vzdáleným renderem beze změny kódu (implementují <c>IReportRenderer</c>).
/// </summary>
/// <remarks>
/// Šablona se posílá jako řetězec v rámci ad-hoc JSON requestu (bez nutnosti uložení na serveru).
/// Ikony zaregistrované volajícím přes <c>RenderOptions.Icons</c> se při vzdáleném renderu
/// nepoužijí — server vykresluje ikony vlastním katalogem. Na to se klient při použití ozve
/// varováním do logu.
/// </remarks>
public sealed class ReportServerRenderer : IReportRenderer
{
    /// <summary>
    /// Wraps the injected HttpClient together with the logger; every server call in this class
    /// (ad-hoc render, failure reading, job detail) goes through it.
    /// </summary>
    private readonly ReportServerHttp _http;
    /// <summary>
    /// Fallback observer for calls that pass no observer of their own; may be null, in which case
    /// no pipeline events are raised.
    /// </summary>
    private readonly IReportPipelineObserver? _observer;
    private readonly ILogger<ReportServerRenderer> _logger;

    public ReportServerRenderer(
        HttpClient httpClient,
        IReportPipelineObserver? observer = null,
        ILogger<ReportServerRenderer>? logger = null)
    {
        // Only the HttpClient is required; observer and logger are optional.
        ArgumentNullException.ThrowIfNull(httpClient);
        // The logger is resolved before the HTTP wrapper is built because the wrapper receives it,
        // and the null-logger fallback lets every log call below skip null checks.
        _logger = logger ?? NullLogger<ReportServerRenderer>.Instance;
        _http = new ReportServerHttp(httpClient, _logger);
        _observer = observer;
    }

    /// <inheritdoc />
    public Task<Stream> RenderAsync(Stream templateStream, Stream dataStream, CancellationToken cancellationToken = default)
        => RenderAsync(templateStream, dataStream, _observer, null, cancellationToken);

    /// <summary>
    /// Options passed here are non-null, but they reach the overload that also accepts null, where
    /// defaults are substituted.
    /// </summary>
    public Task<Stream> RenderAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions options,
        CancellationToken cancellationToken = default)
        => RenderAsync(templateStream, dataStream, _observer, options, cancellationToken);

    /// <summary>
    /// Render s per-request pozorovatelem, který se použije místo pozorovatele předaného
    /// v konstruktoru.
    /// </summary>
    public Task<Stream> RenderAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        CancellationToken cancellationToken = default)
        => RenderAsync(templateStream, dataStream, observer, null, cancellationToken);

    /// <summary>
    /// Render s per-request pozorovatelem i volbami. Bez voleb se použijí výchozí
    /// <see cref="RenderOptions"/>; výstupní formát určuje <c>RenderOptions.Format</c>.
    /// </summary>
    public async Task<Stream> RenderAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options,
        CancellationToken cancellationToken = default)
    {
        // Without options the defaults apply, and the output format comes from options.Format
        // rather than from a method parameter.
        options ??= new RenderOptions();
        var outcome = await ExecuteAsync(
            templateStream, dataStream, observer, options, options.Format, pages: false, cancellationToken).ConfigureAwait(false);
        // Bytes is set whenever pages is false, so the null-forgiving access holds; the new
        // MemoryStream starts at position 0 and belongs to the caller.
        return new MemoryStream(outcome.Bytes!);
    }

    /// <summary>
    /// SVG pages always request RenderFormat.Svg, whatever options.Format says.
    /// </summary>
    public Task<IReadOnlyList<string>> RenderSvgPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
        => RenderSvgPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);

    public async Task<IReadOnlyList<string>> RenderSvgPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // pages: true selects the paged endpoint and the JSON page list instead of raw bytes.
        var outcome = await ExecuteAsync(
            templateStream, dataStream, observer, options ?? new RenderOptions(),
            RenderFormat.Svg, pages: true, cancellationToken).ConfigureAwait(false);
        // With pages true the outcome carries Pages and leaves Bytes null.
        return outcome.Pages!;
    }

    /// <summary>
    /// WebP, PNG and JPEG overloads differ only in the format they hand to the shared image-page
    /// helper.
    /// </summary>
    public Task<IReadOnlyList<byte[]>> RenderWebpPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
        => RenderWebpPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);

    public Task<IReadOnlyList<byte[]>> RenderWebpPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
        => RenderImagePagesAsync(templateStream, dataStream, observer, options, RenderFormat.Webp, cancellationToken);

    public Task<IReadOnlyList<byte[]>> RenderPngPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
        => RenderPngPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);

    public Task<IReadOnlyList<byte[]>> RenderPngPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
        => RenderImagePagesAsync(templateStream, dataStream, observer, options, RenderFormat.Png, cancellationToken);

    public Task<IReadOnlyList<byte[]>> RenderJpegPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
        => RenderJpegPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);

    public Task<IReadOnlyList<byte[]>> RenderJpegPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
        => RenderImagePagesAsync(templateStream, dataStream, observer, options, RenderFormat.Jpeg, cancellationToken);

    /// <summary>
    /// Shared path for raster page formats: the server returns each page as a Base64 string, which
    /// is decoded into its own byte array.
    /// </summary>
    private async Task<IReadOnlyList<byte[]>> RenderImagePagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options,
        RenderFormat format,
        CancellationToken cancellationToken)
    {
        var outcome = await ExecuteAsync(
            templateStream, dataStream, observer, options ?? new RenderOptions(),
            format, pages: true, cancellationToken).ConfigureAwait(false);
        // Decoding happens after the execution method has already returned, so a FormatException
        // from a malformed page reaches the caller after the observer has seen OnRenderCompleted.
        return outcome.Pages!.Select(Convert.FromBase64String).ToList();
    }

    /// <summary>
    /// Core of every public overload: validation, request, response reading, observer events and
    /// diagnostic delivery, with failures reported to the observer and then rethrown.
    /// </summary>
    private async Task<RenderOutcome> ExecuteAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions options,
        RenderFormat format,
        bool pages,
        CancellationToken cancellationToken)
    {
        // Null streams fail here, before validation and before any observer event fires.
        ArgumentNullException.ThrowIfNull(templateStream);
        ArgumentNullException.ThrowIfNull(dataStream);

        // Stejné validace voleb jako lokální render.
        RenderOptionsValidator.Validate(options, format);

        // Options the server does not honour only cause a warning, logged on every call; the
        // render itself proceeds.
        if (options.Icons is not null)
        {
            _logger.LogWarning(
                "RenderOptions.Icons se při vzdáleném renderu nepoužije: server vykresluje ikony vlastním katalogem.");
        }

        if (options.ResourcePolicy is not null)
        {
            _logger.LogWarning(
                "RenderOptions.ResourcePolicy se při vzdáleném renderu nepoužije: politiku přístupu ke zdrojům (soubory, adresy, limity) určuje server.");
        }

        if (options.ResourceResolver is not null)
        {
            _logger.LogWarning(
                "RenderOptions.ResourceResolver se při vzdáleném renderu nepoužije: odkazy asset:id vyhledává server ve svém úložišti.");
        }

        // A per-call observer replaces the constructor's; passing null falls back to the
        // constructor's instead of disabling events.
        var effectiveObserver = observer ?? _observer;
        // Each call gets a fresh correlation id formatted as 32 hex digits without hyphens.
        var context = new ReportPipelineContext(Guid.NewGuid().ToString("N"),
            createdAt: DateTimeOffset.UtcNow);
        var clock = Stopwatch.StartNew();
        // Start events fire before the inputs are read, so a read failure is already reported
        // inside a started pipeline.
        effectiveObserver?.OnPipelineStarted(context);
        effectiveObserver?.OnParseStarted(context);
        // Stays null until the server returns a job id; the catch block uses it to fetch
        // diagnostics for a failed render.
        Guid? jobId = null;
        try
        {
            // Both streams are read completely into memory because the template and data travel
            // inside one JSON request.
            var template = await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false);
            var data = await ReadTextAsync(dataStream, cancellationToken).ConfigureAwait(false);

            // The template is sent as raw text, while the data is sent as a parsed JSON element,
            // so malformed data is rejected locally before any HTTP call.
            var request = new AdHocRenderRequest(
                TemplateJson: template,
                Data: ParseData(data),
                FileName: null,
                Options: ToWireOptions(options, format));

            // The paged endpoint returns per-page strings in a JSON body; the plain endpoint
            // returns the finished document as the response body.
            using var response = await _http
                .PostJsonAsync(pages ? "render/ad-hoc/pages" : "render/ad-hoc", request, cancellationToken)
                .ConfigureAwait(false);
            // On a non-success status the wrapper turns the response into an exception plus an
            // optional job id; the id is stored before the throw so the catch block can still
            // fetch diagnostics.
            if (!response.IsSuccessStatusCode)
            {
                var failure = await _http.ReadFailureAsync(response, cancellationToken).ConfigureAwait(false);
                jobId = failure.RenderJobId;
                throw failure.Exception;
            }

            // Parsing ran on the server, so parse completion is reported only once a success
            // status arrives, and it carries zero values because no local timing exists.
            effectiveObserver?.OnParseCompleted(context, new ParseCompletedContext(TimeSpan.Zero, 0));
            effectiveObserver?.OnRenderStarted(context);
            // Job id of a successful render, needed for the follow-up diagnostics fetch in the
            // whole-document branch.
            jobId = ReportServerHttp.ReadJobId(response);

            // Number of diagnostics the server dropped beyond its limit; stays 0 unless a source
            // reports it.
            var omittedDiagnostics = 0;
            IReadOnlyList<BindingDiagnostic> diagnostics;
            RenderOutcome outcome;
            if (pages)
            {
                // The paged response already embeds diagnostics and the omitted count, so no
                // second request is needed.
                var body = await _http
                    .ReadAsync<RenderPagesResponse>(response, cancellationToken)
                    .ConfigureAwait(false);
                outcome = new RenderOutcome(Bytes: null, Pages: body.Pages);
                diagnostics = body.BindingDiagnostics.Select(ToDiagnostic).ToList();
                omittedDiagnostics = body.BindingDiagnosticsOmitted;
            }
            else
            {
                // The whole document arrives as the raw body, with no room for diagnostics beside
                // it.
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                outcome = new RenderOutcome(Bytes: bytes, Pages: null);
                diagnostics = Array.Empty<BindingDiagnostic>();
                // U celého dokumentu hlásí server počet diagnostik bindingů v hlavičce
                // `X-Render-Binding-Diagnostics`; samotné diagnostiky se dočtou z detailu renderu.
                if (options.OnBindingDiagnostics is not null || effectiveObserver is not null)
                {
                    // Only the count is read first. For example, a header value of 3 with a known
                    // job id triggers a GET of render/jobs/{id}; 0, a missing header or a missing
                    // job id leave the empty list.
                    var headerCount = ReportServerHttp.ReadIntHeader(response, "X-Render-Binding-Diagnostics");
                    // The fetch also requires a consumer (callback or observer, checked above), so
                    // callers with neither never pay for the extra request.
                    if (headerCount > 0 && jobId is { } renderedJob)
                    {
                        (diagnostics, omittedDiagnostics) = await FetchDiagnosticsAsync(renderedJob, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }

            // Elapsed time covers reading the inputs, the render request, reading the body and any
            // diagnostics fetch.
            clock.Stop();
            // For pages the size is the sum of string lengths in characters, which for raster
            // formats is Base64 text: SVG pages of 1200 and 800 characters report 2000. The sum
            // uses long so many large pages cannot overflow int.
            var byteLength = outcome.Bytes is not null
                ? outcome.Bytes.Length
                : outcome.Pages!.Sum(p => (long)p.Length);
            effectiveObserver?.OnRenderCompleted(context, new RenderCompletedContext(clock.Elapsed, byteLength)
            {
                BindingDiagnostics = diagnostics,
                OmittedBindingDiagnostics = omittedDiagnostics
            });
            // The callback runs after the observer and receives the same list, even when it is
            // empty.
            NotifyBindingDiagnostics(options, diagnostics, omittedDiagnostics);
            return outcome;
        }
        catch (Exception exception)
        {
            // Catches everything, including cancellation, so the observer always sees an error
            // event before the exception is rethrown.
            clock.Stop();
            // Diagnostics are gathered before the error event so the PipelineError can carry them.
            var failureDiagnostics = await FailureDiagnosticsAsync(options, effectiveObserver, jobId, exception)
                .ConfigureAwait(false);
            var stage = StageOf(exception);
            // Render-stage failures come after parsing on the server, so parse completion and
            // render start are emitted here so the observer's event sequence reaches the render
            // phase before OnError.
            if (stage == "Render")
            {
                effectiveObserver?.OnParseCompleted(context, new ParseCompletedContext(TimeSpan.Zero, 0));
                effectiveObserver?.OnRenderStarted(context);
            }

            // The category and error code come from the stage and the exception type; see Classify
            // for worked values.
            var (category, code) = Classify(stage, exception);
            effectiveObserver?.OnError(context,
                new PipelineError(stage, exception, clock.Elapsed, category, code)
                {
                    BindingDiagnostics = failureDiagnostics.Diagnostics,
                    OmittedBindingDiagnostics = failureDiagnostics.Omitted
                });
            NotifyBindingDiagnostics(options, failureDiagnostics.Diagnostics, failureDiagnostics.Omitted);
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Decides whether diagnostics for a failed render are worth fetching. It skips when there is
    /// no job id, for cancellation or argument errors, for template validation and authorisation
    /// codes, or when nobody consumes the diagnostics.
    /// </summary>
    private async Task<(IReadOnlyList<BindingDiagnostic> Diagnostics, int Omitted)> FailureDiagnosticsAsync(
        RenderOptions options,
        IReportPipelineObserver? observer,
        Guid? jobId,
        Exception exception)
    {
        // Parenthesised as written, the last clause is (no callback AND no observer); any one true
        // clause returns empty results.
        if (jobId is not { } id
            || exception is OperationCanceledException or ArgumentException
            || exception is ReportServerException { Code: "TEMPLATE_VALIDATION_FAILED" or "AUTH_UNAUTHORIZED" or "AUTH_FORBIDDEN" }
            || options.OnBindingDiagnostics is null && observer is null)
        {
            return ([], 0);
        }

        // Uses its own 10-second limit instead of the caller's token, which may already be
        // cancelled when the failure was a cancellation of the main request.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            return await FetchDiagnosticsAsync(id, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Vypršel limit dočtení diagnostik: původní chyba renderu má přednost.
            return ([], 0);
        }
    }

    /// <summary>
    /// Loads the job detail and maps its diagnostics. Server failures and cancellation not caused
    /// by the given token are logged and become empty results, so a diagnostics problem never
    /// replaces the render outcome.
    /// </summary>
    private async Task<(IReadOnlyList<BindingDiagnostic> Diagnostics, int Omitted)> FetchDiagnosticsAsync(
        Guid jobId,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync($"render/jobs/{jobId}", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Diagnostiky bindingů renderu {RenderJobId} se nepodařilo načíst: server vrátil {StatusCode}.",
                    jobId, (int)response.StatusCode);
                return ([], 0);
            }

            var detail = await _http
                .ReadAsync<RenderJobDetailResponse>(response, cancellationToken)
                .ConfigureAwait(false);
            // A missing diagnostics list in the detail counts as empty; the omitted count is
            // passed through unchanged.
            return (
                (detail.BindingDiagnostics ?? Array.Empty<RenderBindingDiagnosticResponse>())
                    .Select(ToDiagnostic)
                    .ToList(),
                detail.BindingDiagnosticsOmitted);
        }
        catch (Exception ex) when (ex is ReportServerException ||
            ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Diagnostiky bindingů renderu {RenderJobId} se nepodařilo načíst.", jobId);
            return ([], 0);
        }
    }

    /// <summary>
    /// Delivers diagnostics to the optional user callback on both success and failure paths, with
    /// callback exceptions logged and suppressed.
    /// </summary>
    private void NotifyBindingDiagnostics(
        RenderOptions options,
        IReadOnlyList<BindingDiagnostic> diagnostics,
        int omitted)
    {
        // No callback means nothing to deliver; the observer received the diagnostics separately.
        if (options.OnBindingDiagnostics is not { } callback)
        {
            return;
        }

        try
        {
            callback(diagnostics, omitted);
        }
        catch (Exception callbackFailure)
        {
            // Diagnostický callback je volitelné uživatelské rozhraní. Jeho vlastní výjimka nesmí
            // zastínit původní výsledek či chybu render requestu.
            _logger.LogError(callbackFailure, "RenderOptions.OnBindingDiagnostics callback failed");
        }
    }

    /// <summary>
    /// Fáze pipeline, ve které chyba vzdáleného renderu nastala: chyby argumentů, validace šablony,
    /// validace renderu a neplatná data -> <c>Parse</c>; nedostupnost serveru, příliš velký vstup,
    /// rate-limit, timeout, neočekávaná odpověď a chyby autorizace -> <c>Init</c>;
    /// vše ostatní -> <c>Render</c>.
    /// </summary>
    private static string StageOf(Exception exception) => exception switch
    {
        ArgumentException => "Parse",
        ReportServerException { Code: "TEMPLATE_VALIDATION_FAILED" or "RENDER_VALIDATION_FAILED" }
            or ReportServerException { Code: ReportServerException.InvalidDataCode } => "Parse",
        ReportServerException { Code: ReportServerException.UnavailableCode or "RENDER_PAYLOAD_TOO_LARGE" }
            or ReportServerException { Code: "RATE_LIMIT_EXCEEDED" or ReportServerException.TimeoutCode }
            or ReportServerException { Code: ReportServerException.UnexpectedResponseCode }
            or ReportServerException { Code: "AUTH_UNAUTHORIZED" or "AUTH_FORBIDDEN" } => "Init",
        _ => "Render",
    };

    /// <summary>
    /// Kategorie chyby <paramref name="exception"/> a její kód v tvaru <c>NRP-PIPE-STAGE-VARIANT</c>
    /// (např. <c>NRP-PIPE-PARSE-VALIDATION</c>, <c>NRP-PIPE-INIT-FAILED</c>, <c>NRP-PIPE-RENDER-FAILED</c>).
    /// Zrušení a překročení limitu stránek mají vlastní variantu, jinak se kategorie odvozuje od fáze.
    /// </summary>
    private static (PipelineErrorCategory Category, string Code) Classify(string stage, Exception exception)
    {
        // The stage name becomes the code segment, e.g. "Parse" -> "PARSE".
        var prefix = stage.ToUpperInvariant();
        // Arms are checked top-down, so cancellation wins over stage. An
        // OperationCanceledException has stage Render and yields (Cancellation,
        // "NRP-PIPE-RENDER-CANCELED"); a ReportServerException coded RATE_LIMIT_EXCEEDED has stage
        // Init and yields (Init, "NRP-PIPE-INIT-FAILED").
        var (category, variant) = exception switch
        {
            OperationCanceledException => (PipelineErrorCategory.Cancellation, "CANCELED"),
            RenderPageLimitExceededException => (PipelineErrorCategory.Render, "PAGE-LIMIT"),
            _ when stage == "Parse" => (PipelineErrorCategory.Parse, "VALIDATION"),
            _ when stage == "Init" => (PipelineErrorCategory.Init, "FAILED"),
            _ => (PipelineErrorCategory.Render, "FAILED"),
        };
        return (category, $"NRP-PIPE-{prefix}-{variant}");
    }

    /// <summary>
    /// Převede <see cref="RenderOptions"/> na wire tvar; pole rovná výchozím hodnotám vynechá.
    /// Pokud se od výchozích voleb nic neliší, vrací <c>null</c>.
    /// </summary>
    private static RenderOptionsRequest? ToWireOptions(RenderOptions options, RenderFormat format)
    {
        // A fresh RenderOptions supplies the defaults that the numeric options are compared
        // against to decide whether to send them.
        var defaults = new RenderOptions();
        // Formats whose enum values fall between Svg and Jpeg inclusive count as images; only for
        // those are ImageDpi and ImageQuality sent.
        var isImage = format is >= RenderFormat.Svg and <= RenderFormat.Jpeg;
        // Fields left null are omitted. Pdf sends no format, and any other format sends its
        // lower-cased enum name, e.g. Png -> "png". Boolean flags are sent only when true.
        var request = new RenderOptionsRequest
        {
            Format = format == RenderFormat.Pdf ? null : format.ToString().ToLowerInvariant(),
            RenderBindingsAsExpressions = options.RenderBindingsAsExpressions ? true : null,
            DebugMode = options.DebugMode ? true : null,
            MaxPages = options.MaxPages == defaults.MaxPages ? null : options.MaxPages,
            MaxBindingDiagnostics = options.MaxBindingDiagnostics == defaults.MaxBindingDiagnostics
                ? null
                : options.MaxBindingDiagnostics,
            ValidationMode = options.ValidationMode == ParserValidationMode.None
                ? null
                : options.ValidationMode.ToString().ToLowerInvariant(),
            Watermark = string.IsNullOrWhiteSpace(options.Watermark) ? null : options.Watermark,
            PdfConformance = options.PdfConformance == PdfConformance.None ? null : options.PdfConformance.ToString(),
            Attachments = options.Attachments is { Count: > 0 } attachments
                ? attachments.Select(a => new PdfAttachmentRequest(
                    a.FileName, Convert.ToBase64String(a.Content.Span), a.MimeType, a.Description,
                    a.Relationship.ToString())).ToList()
                : null,
            EmbedData = options.EmbedData,
            EmbedIsdoc = options.EmbedIsdoc,
            Encryption = options.Encryption is { } encryption
                ? new PdfEncryptionRequest
                {
                    UserPassword = encryption.UserPassword,
                    OwnerPassword = encryption.OwnerPassword,
                    AllowPrinting = encryption.AllowPrinting,
                    AllowContentExtraction = encryption.AllowContentExtraction,
                    AllowFillingForms = encryption.AllowFillingForms,
                    AllowModification = encryption.AllowModification,
                    AllowAnnotation = encryption.AllowAnnotation,
                    AllowAssembly = encryption.AllowAssembly,
                    EncryptMetadata = encryption.EncryptMetadata,
                }
                : null,
            ImageDpi = isImage && options.ImageDpi != defaults.ImageDpi ? options.ImageDpi : null,
            ImageQuality = isImage && options.ImageQuality != defaults.ImageQuality
                ? options.ImageQuality.ToString()
                : null,
        };
        // When the built request equals a freshly constructed one, null is returned so the ad-hoc
        // request carries no options at all.
        return request == new RenderOptionsRequest() ? null : request;
    }

    /// <summary>
    /// Severity is parsed case-insensitively, so "info" and "INFO" both match; null or unrecognised
    /// text also falls back to Info.
    /// </summary>
    private static BindingDiagnostic ToDiagnostic(RenderBindingDiagnosticResponse item)
        => new(
            Enum.TryParse<BindingDiagSeverity>(item.Severity, true, out var severity)
                ? severity
                : BindingDiagSeverity.Info,
            item.Message,
            item.JsonPath)
        {
            Code = item.Code
        };

    /// <summary>
    /// Seekable streams are rewound so a stream the caller has just written is sent in full;
    /// non-seekable streams are read from their current position.
    /// </summary>
    private static async Task<string> ReadTextAsync(Stream stream, CancellationToken cancellationToken)
    {
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }

        // UTF-8 with byte-order-mark detection; leaveOpen keeps the caller's stream usable and
        // leaves disposal to the caller.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, leaveOpen: true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the data text into a JsonElement for the request, treating empty or whitespace-only
    /// input as an empty object "{}".
    /// </summary>
    private static System.Text.Json.JsonElement ParseData(string dataJson)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            // Clone detaches the element from the document, which is disposed when the method
            // returns; without it the element would become unusable.
            return document.RootElement.Clone();
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Chybný JSON dat se hlásí kódem RENDER_INVALID_DATA, tedy jako chyba fáze Parse.
            throw new ReportServerException(ReportServerException.InvalidDataCode, $"Vstupní data nejsou platný JSON: {ex.Message}", innerException: ex);
        }
    }

    /// <summary>
    /// Výsledek vzdáleného renderu: buď celý dokument (<see cref="Bytes"/>), nebo jednotlivé stránky
    /// (<see cref="Pages"/>).
    /// </summary>
    private sealed record RenderOutcome(byte[]? Bytes, IReadOnlyList<string>? Pages);
}
