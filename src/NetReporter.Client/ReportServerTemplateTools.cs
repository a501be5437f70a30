/*
 * Runs each template tool operation by posting it to a ReportServer HTTP endpoint. Each public
 * method reads the template stream as text, and the data stream too where one is taken. It builds
 * a wire request, sends it through SendAsync and maps the wire response back into the public
 * result types. A non-success HTTP status is turned into an exception read from the response.
 * Unknown enum values in data contract responses raise ReportServerException. Strict validation
 * mode and sample options equal to their defaults are sent as null rather than as explicit values.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetReporter.Bindings;
using NetReporter.Client.Internal;
using NetReporter.Client.Wire;
using NetReporter.Common;
using NetReporter.Template.DataContract;
using NetReporter.Template.Parsing;

namespace NetReporter.Client;

/// <summary>
/// Template tooling backed by ReportServer.
/// </summary>
public sealed class ReportServerTemplateTools : ITemplateTools
{
    /// <summary>
    /// One HTTP helper, created in the constructor and used by every request this instance sends.
    /// </summary>
    private readonly ReportServerHttp _http;

    /// <summary>
    /// Creates template tools.
    /// </summary>
    public ReportServerTemplateTools(HttpClient httpClient, ILogger<ReportServerTemplateTools>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        // A missing logger is replaced with NullLogger, so the helper always has a logger to write
        // to.
        _http = new ReportServerHttp(httpClient, logger ?? NullLogger<ReportServerTemplateTools>.Instance);
    }

    /// <inheritdoc />
    public async Task<TemplateValidationResult> ValidateTemplateAsync(Stream templateStream, ParserValidationMode validationMode = ParserValidationMode.Strict, CancellationToken cancellationToken = default)
    {
        // ModeName sends Strict as null, so only a non-default mode reaches the wire as a value.
        var request = new TemplateToolsRequest(await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false), ModeName(validationMode));
        var response = await SendAsync<TemplateToolsRequest, TemplateValidationResultResponse>("template-tools/validate", request, cancellationToken).ConfigureAwait(false);
        return new TemplateValidationResult(response.Success, response.ErrorCount, response.WarningCount, response.Diagnostics.Select(ToDiagnostic).ToList());
    }

    /// <inheritdoc />
    public async Task<TemplateDataValidationResult> ValidateDataAsync(Stream templateStream, Stream dataStream, ParserValidationMode validationMode = ParserValidationMode.Strict, CancellationToken cancellationToken = default)
    {
        // The data text is parsed locally before anything is sent, so malformed JSON fails with
        // InvalidDataCode without a request. Empty or whitespace data is sent as an empty object.
        var request = new TemplateDataValidationRequest(await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false), ParseData(await ReadTextAsync(dataStream, cancellationToken).ConfigureAwait(false)), ModeName(validationMode));
        var response = await SendAsync<TemplateDataValidationRequest, TemplateDataValidationResponse>("template-tools/validate-data", request, cancellationToken).ConfigureAwait(false);
        // The server's BindingDiagnosticsOmitted value is copied onto the result next to the
        // diagnostics that were returned.
        return new TemplateDataValidationResult(response.Success, response.OutputLength, response.Error, response.BindingDiagnostics.Select(ToBindingDiagnostic).ToList()) { OmittedBindingDiagnostics = response.BindingDiagnosticsOmitted };
    }

    /// <inheritdoc />
    public async Task<TemplateDataContract> GetDataContractAsync(Stream templateStream, CancellationToken cancellationToken = default)
    {
        // A data contract takes no validation mode, so the mode field is always null here.
        var request = new TemplateToolsRequest(await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false), null);
        var response = await SendAsync<TemplateToolsRequest, DataContractResponse>("template-tools/data-contract", request, cancellationToken).ConfigureAwait(false);
        // ToField maps the whole field tree recursively from the root, and an unknown kind
        // anywhere in it throws.
        return new TemplateDataContract(ToField(response.Root), response.Issues.Select(ToDiagnostic).ToList(), response.TemplateDiagnostics.Select(ToDiagnostic).ToList()) { TemplateName = response.TemplateName, Culture = response.Culture };
    }

    /// <inheritdoc />
    public async Task<TemplateSampleDataResult> GenerateSampleDataAsync(Stream templateStream, SampleDataOptions? options = null, CancellationToken cancellationToken = default)
    {
        var request = new SampleDataRequest(await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false), ToWireOptions(options));
        var response = await SendAsync<SampleDataRequest, SampleDataResponse>("template-tools/sample-data", request, cancellationToken).ConfigureAwait(false);
        return new TemplateSampleDataResult(response.IsComplete, response.Json, response.Issues.Select(ToDiagnostic).ToList(), response.TemplateDiagnostics.Select(ToDiagnostic).ToList());
    }

    /// <inheritdoc />
    public async Task<TemplateIsdocResult> ComposeIsdocAsync(Stream templateStream, Stream dataStream, ParserValidationMode validationMode = ParserValidationMode.Strict, CancellationToken cancellationToken = default)
    {
        var request = new IsdocComposeRequest(await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false), ParseData(await ReadTextAsync(dataStream, cancellationToken).ConfigureAwait(false)), ModeName(validationMode));
        var response = await SendAsync<IsdocComposeRequest, IsdocComposeResponse>("template-tools/isdoc", request, cancellationToken).ConfigureAwait(false);
        // The file content travels as base64 and is decoded here, and a null content stays null.
        // Content that is not valid base64 makes Convert.FromBase64String throw FormatException.
        return new TemplateIsdocResult(response.IsComposed, response.FileName, response.ContentBase64 is null ? null : Convert.FromBase64String(response.ContentBase64), response.Error, response.TemplateDiagnostics.Select(ToDiagnostic).ToList(), response.BindingDiagnostics.Select(ToBindingDiagnostic).ToList()) { OmittedBindingDiagnostics = response.BindingDiagnosticsOmitted };
    }

    private async Task<TResponse> SendAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken)
    {
        // The response is disposed when this method leaves, on both the success and the failure
        // path.
        using var response = await _http.PostJsonAsync(path, request, cancellationToken).ConfigureAwait(false);
        // On a non-success status, the helper reads the failure and this method throws its
        // Exception, so no response body is deserialized.
        if (!response.IsSuccessStatusCode)
            throw (await _http.ReadFailureAsync(response, cancellationToken).ConfigureAwait(false)).Exception;
        return await _http.ReadAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Strict maps to null, and any other mode is sent as its enum name in lower case.
    /// </summary>
    private static string? ModeName(ParserValidationMode mode) => mode == ParserValidationMode.Strict ? null : mode.ToString().ToLowerInvariant();

    private static SampleDataOptionsRequest? ToWireOptions(SampleDataOptions? options)
    {
        if (options is null) return null;
        // A fresh default instance is the reference point. A count or Indented flag equal to its
        // default is sent as null, and a different value is sent as is. Culture always passes
        // through unchanged.
        var defaults = new SampleDataOptions();
        return new SampleDataOptionsRequest
        {
            ArrayItemCount = options.ArrayItemCount == defaults.ArrayItemCount ? null : options.ArrayItemCount,
            NestedArrayItemCount = options.NestedArrayItemCount == defaults.NestedArrayItemCount ? null : options.NestedArrayItemCount,
            Culture = options.Culture,
            ReferenceDate = options.ReferenceDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Indented = options.Indented == defaults.Indented ? null : options.Indented
        };
    }

    /// <summary>
    /// Severity parsing is handed to ReportServerHttp. The message, JSON path, node id and code are
    /// copied unchanged.
    /// </summary>
    internal static Diagnostic ToDiagnostic(TemplateValidationDiagnosticResponse item) => new(ReportServerHttp.ParseSeverity(item.Severity), item.Message, item.JsonPath, item.NodeId, item.Code);

    /// <summary>
    /// An unrecognised severity falls back to Warning instead of throwing, unlike the strict
    /// ParseEnum used for data fields.
    /// </summary>
    private static BindingDiagnostic ToBindingDiagnostic(RenderBindingDiagnosticResponse item) => new(Enum.TryParse<BindingDiagSeverity>(item.Severity, true, out var value) ? value : BindingDiagSeverity.Warning, item.Message, item.JsonPath) { Code = item.Code };

    /// <summary>
    /// Properties and Items are mapped by calling ToField again. Kind and KindSource must parse,
    /// and Hint is parsed only when it is present.
    /// </summary>
    private static DataField ToField(DataFieldResponse item) => new(item.Name, item.Path, ParseEnum<DataFieldKind>(item.Kind, nameof(item.Kind))) { KindSource = ParseEnum<DataFieldKindSource>(item.KindSource, nameof(item.KindSource)), Hint = item.Hint is null ? null : ParseEnum<DataFieldHint>(item.Hint, nameof(item.Hint)), Format = item.Format, Properties = item.Properties.Select(ToField).ToList(), Items = item.Items is null ? null : ToField(item.Items), UsedAt = item.UsedAt, ExampleValues = item.ExampleValues };

    private static T ParseEnum<T>(string value, string name) where T : struct, Enum
    {
        // Names match case-insensitively. Enum.TryParse also accepts a numeric string such as "42"
        // that names no member, so IsDefined rejects such values too.
        if (!Enum.TryParse<T>(value, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed))
            throw new ReportServerException(ReportServerException.UnexpectedResponseCode, $"ReportServer vrátil neznámou hodnotu {name} '{value}'; aktualizujte balíček NETReporter.Client.");
        return parsed;
    }

    private static async Task<string> ReadTextAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A seekable stream is rewound, so a stream that was already read is read again from its
        // start. A non-seekable stream is read from its current position.
        if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
        // leaveOpen keeps the caller's stream open after the reader is disposed. A byte order
        // mark, when present, overrides the UTF-8 default.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    private static JsonElement ParseData(string dataJson)
    {
        // Clone is required because the root element becomes invalid once the using statement
        // disposes the document.
        try { using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson); return document.RootElement.Clone(); }
        catch (JsonException ex) { throw new ReportServerException(ReportServerException.InvalidDataCode, "Vstupní data nejsou platný JSON: " + ex.Message, innerException: ex); }
    }
}
