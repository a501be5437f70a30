using System.Net;
using NetReporter.Common;

namespace NetReporter.Client;

/// <summary>Chyba volání ReportServeru. Vyhazuje ji klient (<c>ReportServerRenderer</c>, <c>ReportServerTemplateTools</c>);
/// druh chyby určuje <see cref="Code"/>.</summary>
public sealed class ReportServerException : InvalidOperationException
{
    /// <summary>Server není dostupný</summary>
    public const string UnavailableCode = "REPORTSERVER_UNAVAILABLE";
    /// <summary>Server neodpověděl včas</summary>
    public const string TimeoutCode = "REPORTSERVER_TIMEOUT";
    /// <summary>Server vrátil neočekávanou odpověď</summary>
    public const string UnexpectedResponseCode = "REPORTSERVER_UNEXPECTED_RESPONSE";
    /// <summary>Data pro render jsou neplatná</summary>
    public const string InvalidDataCode = "RENDER_INVALID_DATA";

    /// <summary>
    /// code is not checked against the constants above. Because the type derives from
    /// InvalidOperationException, existing handlers for that type also catch it.
    /// </summary>
    public ReportServerException(string code, string message, HttpStatusCode? statusCode = null,
        IReadOnlyList<Diagnostic>? diagnostics = null, Guid? renderJobId = null, Exception? innerException = null,
        TimeSpan? retryAfter = null)
        : base(message, innerException)
    {
        Code = code;
        StatusCode = statusCode;
        // Diagnostics is never null, because a missing list becomes an empty array, so callers can
        // enumerate it without a check.
        Diagnostics = diagnostics ?? Array.Empty<Diagnostic>();
        RenderJobId = renderJobId;
        RetryAfter = retryAfter;
    }

    /// <summary>Strojově čitelný kód chyby</summary>
    public string Code { get; }

    /// <summary>Stavový kód HTTP, pokud server odpověděl</summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>Diagnostika vrácená serverem</summary>
    public IReadOnlyList<Diagnostic> Diagnostics { get; }

    /// <summary>Identifikátor renderovací úlohy na serveru, pokud je znám</summary>
    public Guid? RenderJobId { get; }

    /// <summary>Doba z hlavičky Retry-After, pokud ji server poslal</summary>
    public TimeSpan? RetryAfter { get; }
}
