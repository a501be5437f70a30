namespace NetReporter.Client;

/// <summary>Nastavení připojení k jednomu ReportServeru.</summary>
public sealed class NetReporterClientOptions
{
    /// <summary>Výchozí název sekce v části konfigurace (např. <c>NetReporterClient</c>)</summary>
    public const string DefaultSectionName = "NetReporterClient";

    /// <summary>
    /// Compared ordinally, so the prefix check is case-sensitive.
    /// </summary>
    internal const string TokenPrefix = "nrp_";

    /// <summary>Kořen API ReportServeru, např. <c>https://reports.example.com/api</c>.</summary>
    public Uri? BaseAddress { get; set; }

    /// <summary>API token (začíná <c>nrp_</c>) posílaný v hlavičce <c>Authorization: Bearer</c>;
    /// vytváří se v UI ReportServeru na stránce „API tokeny“.</summary>
    public string? ApiToken { get; set; }

    /// <summary>Timeout jednoho HTTP volání; <see cref="System.Threading.Timeout.InfiniteTimeSpan"/> ho vypíná.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

    /// <inheritdoc />
    public override string ToString()
        => $"{nameof(NetReporterClientOptions)} {{ BaseAddress = {BaseAddress}, ApiToken = {(string.IsNullOrEmpty(ApiToken) ? "none" : "***")}, Timeout = {Timeout} }}";

    /// <summary>
    /// Returns every problem at once, and an empty list means Configure can use the options.
    /// CreateHttpClient and the DI validator both call this, so they reject the same inputs.
    /// </summary>
    internal IReadOnlyList<string> FindProblems()
    {
        var problems = new List<string>();
        // The IsAbsoluteUri check comes first because Uri.Scheme throws on a relative URI.
        if (BaseAddress is null)
            problems.Add("Chybí adresa ReportServeru (BaseAddress), např. https://reports.example.com/api.");
        else if (!BaseAddress.IsAbsoluteUri || (BaseAddress.Scheme != Uri.UriSchemeHttp && BaseAddress.Scheme != Uri.UriSchemeHttps))
            problems.Add($"{nameof(BaseAddress)} musí být absolutní adresa http nebo https, zadáno '{BaseAddress}'.");

        // A whitespace-only token counts as missing. Surrounding whitespace is otherwise
        // tolerated, since both the prefix check and Configure trim it.
        if (string.IsNullOrWhiteSpace(ApiToken))
            problems.Add("Chybí API token (ApiToken). Vytvořte ho v UI ReportServeru na stránce „API tokeny“.");
        else if (!ApiToken.Trim().StartsWith(TokenPrefix, StringComparison.Ordinal))
            problems.Add($"{nameof(ApiToken)} nevypadá jako API token ReportServeru (začíná '{TokenPrefix}'). Heslo ani JWT tu nepatří.");

        // Zero and negative values are rejected, except InfiniteTimeSpan (-1 ms), which disables
        // the timeout.
        if (Timeout <= TimeSpan.Zero && Timeout != System.Threading.Timeout.InfiniteTimeSpan)
            problems.Add($"{nameof(Timeout)} musí být kladná doba, zadáno {Timeout}.");
        return problems;
    }
}
