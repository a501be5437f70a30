using System.Net.Http.Headers;
using System.Reflection;

namespace NetReporter.Client;

/// <summary>Tvorba HttpClienta napojeného na REST API ReportServeru.</summary>
public static class NetReporterClient
{
    /// <summary>Název pojmenovaného HttpClienta, z něhož DI registrace bere základ</summary>
    public const string HttpClientName = "NetReporter.Client";

    /// <summary>Vytvoří HttpClient pro jeden ReportServer (BaseAddress s koncovým lomítkem + Bearer token
    /// + timeout) mimo DI. Bez <paramref name="handler"/> použije vlastní <c>SocketsHttpHandler</c>;
    /// <paramref name="disposeHandler"/> určuje, zda ho klient při <c>Dispose</c> uvolní.</summary>
    public static HttpClient CreateHttpClient(NetReporterClientOptions options, HttpMessageHandler? handler = null, bool disposeHandler = true)
    {
        ArgumentNullException.ThrowIfNull(options);
        var problems = options.FindProblems();
        if (problems.Count > 0) throw new ArgumentException(string.Join(" ", problems), nameof(options));

        var ownsHandler = handler is null;
        handler ??= new SocketsHttpHandler
        {
            // Spojení z poolu žijí nejvýš dvě minuty.
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };

        // If construction or Configure throws, no client is returned to own the handler.
        try
        {
            var client = new HttpClient(handler, disposeHandler);
            Configure(client, options);
            return client;
        }
        catch
        {
            // Only a handler created in this method is disposed here. A handler passed in by the
            // caller stays the caller's to release.
            if (ownsHandler) handler.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Options must already have passed FindProblems, because BaseAddress and ApiToken are
    /// dereferenced here without null checks.
    /// </summary>
    internal static void Configure(HttpClient client, NetReporterClientOptions options)
    {
        var baseAddress = options.BaseAddress!;
        client.BaseAddress = baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/");
        client.Timeout = options.Timeout;
        // The token is trimmed here, just as FindProblems trims it before checking the prefix.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiToken!.Trim());
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NETReporter.Client", Version));
    }

    /// <summary>
    /// This keeps only the part before '+', so "1.4.0+abc" gives "1.4.0". Without the attribute,
    /// the version is "0".
    /// </summary>
    private static string Version
        => typeof(NetReporterClient).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
               ?.InformationalVersion.Split('+')[0] ?? "0";
}
