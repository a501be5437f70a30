/*
 * Shared helpers for the client tests: UTF-8 streams and client options, the StandIn fixture that
 * hosts ReportServerApp on a loopback port, and handlers and an observer that record what the
 * client does. StandIn must finish InitializeAsync before BaseAddress, Renderer or Tools are used,
 * because the address comes from the started app.
 */
using System.Text;
using NetReporter.Client;
using Microsoft.AspNetCore.Builder;
using NetReporter.Runtime.Abstractions;
using ReportServer;

namespace NetReporter.Client.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The stream starts at position 0, so the client reads the whole text.
    /// </summary>
    public static MemoryStream Text(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Reads from the stream's current position to its end as UTF-8.
    /// </summary>
    public static string ReadText(Stream stream) => new StreamReader(stream, Encoding.UTF8).ReadToEnd();

    /// <summary>
    /// The default token differs from StandIn.ApiToken, so calls that keep the default suit only
    /// clients whose handler answers locally.
    /// </summary>
    public static NetReporterClientOptions Options(Uri baseAddress, string apiToken = "nrp_test")
        => new() { BaseAddress = baseAddress, ApiToken = apiToken };
}

/// <summary>The ReportServer stand-in, started in-process on a free loopback port.</summary>
public sealed class StandIn : IAsyncLifetime
{
    /// <summary>
    /// The token the server starts with; a client that sends another gets AUTH_UNAUTHORIZED.
    /// </summary>
    public const string ApiToken = "nrp_tests";

    /// <summary>Two pages with an object, an array and a plain value, and data for all of them.</summary>
    public const string Invoice = """{"name":"Invoice","pages":["Invoice {{number}} for {{customer.name}}","Items: {{items[].name}}"]}""";
    /// <summary>
    /// Fills every Invoice binding, with two items so that the array join shows.
    /// </summary>
    public const string Data = """{"number":"F-7","customer":{"name":"ACME"},"items":[{"name":"Pen"},{"name":"Ink"}]}""";

    private WebApplication? _app;

    public Uri BaseAddress { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and the Warning log level keeps server output
        // quiet.
        _app = ReportServerApp.Build(["--urls", "http://127.0.0.1:0", "--ApiToken", ApiToken, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        // Read after StartAsync so that the URL holds the port actually bound; the clients' base
        // path is /api under it.
        BaseAddress = new Uri(_app.Urls.First() + "/api");
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>
    /// Each call builds a new HttpClient, and the token can be overridden to test a rejected one.
    /// </summary>
    public ReportServerRenderer Renderer(IReportPipelineObserver? observer = null, string apiToken = ApiToken)
        => new(NetReporterClient.CreateHttpClient(TestSupport.Options(BaseAddress, apiToken)), observer);

    public ReportServerTemplateTools Tools() => new(NetReporterClient.CreateHttpClient(TestSupport.Options(BaseAddress, ApiToken)));
}

/// <summary>Answers every request as the test says and counts the requests.</summary>
internal sealed class AnswerHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Counts the requests the client actually sent, so tests can show that validation stops before
    /// sending.
    /// </summary>
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Counted before the answer is built, so a request counts even if the answer function
        // throws.
        Requests++;
        return Task.FromResult(answer(request));
    }
}

/// <summary>Passes every request on to the server and keeps its body.</summary>
internal sealed class RecordingHandler() : DelegatingHandler(new SocketsHttpHandler())
{
    /// <summary>
    /// Request bodies in send order, with an empty string for a request that has no content.
    /// </summary>
    public List<string> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before base.SendAsync passes the request on to the real
        // SocketsHttpHandler.
        Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
        return await base.SendAsync(request, cancellationToken);
    }
}

/// <summary>
/// Records each pipeline callback as an event name and keeps the last completion and error contexts
/// for assertions.
/// </summary>
internal sealed class RecordingObserver : IReportPipelineObserver
{
    public List<string> Events { get; } = [];

    public RenderCompletedContext? Completed { get; private set; }

    public PipelineError? Error { get; private set; }

    public void OnPipelineStarted(ReportPipelineContext context) => Events.Add("started");

    public void OnParseStarted(ReportPipelineContext context) => Events.Add("parse started");

    public void OnParseCompleted(ReportPipelineContext context, ParseCompletedContext parse) => Events.Add("parse completed");

    public void OnRenderStarted(ReportPipelineContext context) => Events.Add("render started");

    public void OnRenderCompleted(ReportPipelineContext context, RenderCompletedContext render)
    {
        Events.Add("render completed");
        Completed = render;
    }

    public void OnError(ReportPipelineContext context, PipelineError error)
    {
        Events.Add("error");
        Error = error;
    }
}
