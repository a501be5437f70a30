/*
 * Wraps an HttpClient for ReportServer calls, turning transport failures into
 * ReportServerException values with an unavailable or timeout code. Request bodies are written and
 * response bodies are read with one shared set of JSON options. ReadAsync deserializes a success
 * body and treats null or malformed JSON as an unexpected response. ReadFailureAsync turns an
 * error response into a ServerFailure: it uses the server's error body when it parses, and
 * otherwise derives a code from the HTTP status. The static helpers read the job id, integer
 * headers and severities, with lenient fallbacks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NetReporter.Client.Wire;
using NetReporter.Common;
using NetReporter.Runtime.Abstractions;

namespace NetReporter.Client.Internal;

/// <summary>HTTP vrstva klienta: JSON požadavky na ReportServer a převod jeho chyb na výjimky.</summary>
internal sealed class ReportServerHttp(HttpClient httpClient, ILogger logger)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and WhenWritingNull leaves
    /// null properties out of request bodies; the same options also apply when responses are read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public Task<HttpResponseMessage> PostJsonAsync<T>(string path, T body, CancellationToken cancellationToken)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: JsonOptions) }, cancellationToken);

    public Task<HttpResponseMessage> GetAsync(string path, CancellationToken cancellationToken)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, path), cancellationToken);

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request and its content are disposed once the send ends; the returned response is
        // not disposed here and belongs to the caller.
        using (request)
        {
            try
            {
                // HttpClient does not throw on 4xx or 5xx statuses, so those responses come back
                // to the caller; only connection-level failures reach the catch blocks.
                return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new ReportServerException(ReportServerException.UnavailableCode,
                    $"ReportServer {httpClient.BaseAddress} není dostupný: {ex.Message}", innerException: ex);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Because of the filter, cancellation by the caller's own token propagates
                // unchanged; any other cancellation is reported as HttpClient.Timeout running out.
                throw new ReportServerException(ReportServerException.TimeoutCode,
                    $"ReportServer {httpClient.BaseAddress} neodpověděl do {httpClient.Timeout}.", innerException: ex);
            }
        }
    }

    public async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
            // A body of literal JSON null deserializes to null and falls through to Unexpected
            // without an inner exception; malformed JSON is wrapped with its JsonException.
            if (value is not null) return value;
        }
        catch (JsonException ex)
        {
            throw Unexpected(response, ex);
        }

        throw Unexpected(response, null);
    }

    public async Task<ServerFailure> ReadFailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ErrorResponse? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Tělo není chybová odpověď ReportServeru (např. HTML stránka proxy): kód se určí podle stavu.
        }

        var status = response.StatusCode;
        // Empty or missing fields fall back field by field: for example, a 429 with an unparsable
        // body gets code RATE_LIMIT_EXCEEDED and a message built from the status number and reason
        // phrase.
        var code = string.IsNullOrEmpty(body?.Code) ? CodeOf(status) : body.Code;
        var message = string.IsNullOrEmpty(body?.Message) ? $"ReportServer vrátil {(int)status} {response.ReasonPhrase}." : body.Message;
        // A job id in the body takes precedence over the X-Render-Job-Id header.
        var jobId = body?.RenderJobId ?? ReadJobId(response);
        logger.LogWarning("ReportServer odmítl {Method} {Uri}: {StatusCode} {Code} {Message}",
            response.RequestMessage?.Method, response.RequestMessage?.RequestUri, (int)status, code, message);

        // Only this code becomes a RenderPageLimitExceededException. That exception keeps just the
        // message and drops the status, diagnostics and retry delay, while the job id still
        // travels in the ServerFailure.
        Exception exception = code == "RENDER_PAGE_LIMIT_EXCEEDED"
            ? new RenderPageLimitExceededException(message)
            : new ReportServerException(code, message, status,
                body?.Diagnostics?.Select(ReportServerTemplateTools.ToDiagnostic).ToList(),
                jobId, retryAfter: RetryAfter(response));
        return new ServerFailure(exception, jobId);
    }

    /// <summary>
    /// Returns null when the header is missing or its first value is not a GUID.
    /// </summary>
    public static Guid? ReadJobId(HttpResponseMessage response)
        => response.Headers.TryGetValues("X-Render-Job-Id", out var values) && Guid.TryParse(values.FirstOrDefault(), out var id) ? id : null;

    /// <summary>
    /// Returns 0 when the header is missing or not an integer, so it cannot be told apart from a
    /// header that really says 0.
    /// </summary>
    public static int ReadIntHeader(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) && int.TryParse(values.FirstOrDefault(), out var value) ? value : 0;

    /// <summary>
    /// Enum.IsDefined rejects numeric strings such as "7", which TryParse would accept, so they
    /// fall back to Warning like unknown names.
    /// </summary>
    public static DiagnosticSeverity ParseSeverity(string severity)
        => Enum.TryParse<DiagnosticSeverity>(severity, ignoreCase: true, out var value) && Enum.IsDefined(value) ? value : DiagnosticSeverity.Warning;

    /// <summary>
    /// 502 and 503 both count as unavailable; any status not listed, such as 400 or 500, gets the
    /// unexpected-response code.
    /// </summary>
    private static string CodeOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => "AUTH_UNAUTHORIZED",
        HttpStatusCode.Forbidden => "AUTH_FORBIDDEN",
        HttpStatusCode.RequestEntityTooLarge => "RENDER_PAYLOAD_TOO_LARGE",
        HttpStatusCode.TooManyRequests => "RATE_LIMIT_EXCEEDED",
        HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable => ReportServerException.UnavailableCode,
        HttpStatusCode.GatewayTimeout => ReportServerException.TimeoutCode,
        _ => ReportServerException.UnexpectedResponseCode,
    };

    /// <summary>
    /// A delta-seconds value is used as is; an HTTP date becomes the time left from now, which is
    /// negative if the date has passed; with no header the result is null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
        => response.Headers.RetryAfter is { } retryAfter ? retryAfter.Delta ?? retryAfter.Date - DateTimeOffset.UtcNow : null;

    private static ReportServerException Unexpected(HttpResponseMessage response, Exception? inner)
        => new(ReportServerException.UnexpectedResponseCode,
            $"ReportServer vrátil neočekávanou odpověď ({(int)response.StatusCode}, {response.Content.Headers.ContentType}).",
            response.StatusCode, innerException: inner);
}
