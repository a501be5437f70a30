/*
 * Runs ReportServerRenderer end to end against the ReportServer app that the StandIn fixture hosts
 * in-process, shared by every test in the class. The tests send the two-page Invoice template with
 * full or partial data and read back documents, SVG and image pages, or failures. They check error
 * codes, the stages reported to RecordingObserver and the binding diagnostics handed to
 * OnBindingDiagnostics. The last test also points a renderer at a loopback port where nothing
 * listens.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using NetReporter.Bindings;
using NetReporter.Runtime.Abstractions;
using NetReporter.Template.Parsing;
using static NetReporter.Client.Tests.StandIn;
using static NetReporter.Client.Tests.TestSupport;

namespace NetReporter.Client.Tests;

/// <summary>
/// IClassFixture makes xUnit start one StandIn for all tests here and pass it to the constructor.
/// </summary>
public class RendererTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public async Task DocumentReportsMissingValuesAndEveryStage()
    {
        var observer = new RecordingObserver();
        IReadOnlyList<BindingDiagnostic>? reported = null;
        // The callback keeps the diagnostics list and ignores the omitted count.
        var options = new RenderOptions { OnBindingDiagnostics = (diagnostics, omitted) => reported = diagnostics };

        // The data has no customer, so /customer/name is missing; in the default mode that is only
        // Info and the render still succeeds.
        var document = await standIn.Renderer(observer).RenderAsync(Text(Invoice), Text("""{"number":"F-7","items":[]}"""), options);

        // The missing name renders empty and the empty items array adds nothing, with a form feed
        // between the two pages.
        Assert.Equal("Invoice F-7 for \fItems: ", ReadText(document));
        var missing = Assert.Single(reported!);
        Assert.Equal(("BINDING_VALUE_MISSING", "/customer/name", BindingDiagSeverity.Info), (missing.Code, missing.JsonPath, missing.Severity));
        // The callback and the observer's completion context receive equal diagnostics.
        Assert.Equal(reported, observer.Completed!.BindingDiagnostics);
        // The events list holds only these stage events in this order, with no error event.
        Assert.Equal(["started", "parse started", "parse completed", "render started", "render completed"], observer.Events);
    }

    [Fact]
    public async Task SvgPagesAreOnePerTemplatePage()
    {
        var pages = await standIn.Renderer().RenderSvgPagesAsync(Text(Invoice), Text(Data));

        // Each SVG's root text is one template page with its bindings filled, and the array values
        // are joined by a comma and a space.
        Assert.Equal(["Invoice F-7 for ACME", "Items: Pen, Ink"], pages.Select(page => XDocument.Parse(page).Root!.Value));
    }

    [Fact]
    public async Task ImagePagesAreThePagesBytes()
    {
        var renderer = standIn.Renderer();
        Func<Task<IReadOnlyList<byte[]>>>[] renders =
        [
            () => renderer.RenderPngPagesAsync(Text(Invoice), Text(Data)),
            () => renderer.RenderWebpPagesAsync(Text(Invoice), Text(Data)),
            () => renderer.RenderJpegPagesAsync(Text(Invoice), Text(Data)),
        ];
        // Each of the three image formats yields page bytes that read as UTF-8 page text, so one
        // expectation serves all of them.
        foreach (var render in renders)
            Assert.Equal(["Invoice F-7 for ACME", "Items: Pen, Ink"], (await render()).Select(Encoding.UTF8.GetString));
    }

    [Fact]
    public async Task BrokenTemplateFailsInParseWithItsDiagnostics()
    {
        var observer = new RecordingObserver();
        // A template with an empty pages array fails the server's validation; its diagnostic
        // points at /pages and the observer sees the Parse stage.
        var failure = await Assert.ThrowsAsync<ReportServerException>(() => standIn.Renderer(observer).RenderAsync(Text("""{"pages":[]}"""), Text(Data)));

        Assert.Equal("TEMPLATE_VALIDATION_FAILED", failure.Code);
        Assert.Equal(("TEMPLATE_NO_PAGES", "/pages"), (failure.Diagnostics[0].Code, failure.Diagnostics[0].JsonPath));
        Assert.Equal(("Parse", "NRP-PIPE-PARSE-VALIDATION"), (observer.Error!.Stage, observer.Error.Code));
    }

    [Fact]
    public async Task StrictModeFailsOnAMissingValueAndHandsOnTheFailedJobsDiagnostics()
    {
        IReadOnlyList<BindingDiagnostic>? reported = null;
        var options = new RenderOptions { ValidationMode = ParserValidationMode.Strict, OnBindingDiagnostics = (diagnostics, _) => reported = diagnostics };

        // Strict mode raises the missing value to Error, so the render fails, yet the failure
        // carries the job id and the callback still gets the failed job's diagnostics.
        var failure = await Assert.ThrowsAsync<ReportServerException>(() => standIn.Renderer().RenderAsync(Text(Invoice), Text("""{"number":"F-7","items":[]}"""), options));

        Assert.Equal("RENDER_VALIDATION_FAILED", failure.Code);
        Assert.NotNull(failure.RenderJobId);
        Assert.Equal(("/customer/name", BindingDiagSeverity.Error), (reported!.Single().JsonPath, reported!.Single().Severity));
    }

    [Fact]
    public async Task MorePagesThanMaxPagesIsThePageLimitException()
    {
        var observer = new RecordingObserver();
        // The full data renders two pages, so a limit of 1 is exceeded and raised as its own
        // exception in the Render stage.
        await Assert.ThrowsAsync<RenderPageLimitExceededException>(() => standIn.Renderer(observer).RenderAsync(Text(Invoice), Text(Data), new RenderOptions { MaxPages = 1 }));

        Assert.Equal(("Render", "NRP-PIPE-RENDER-PAGE-LIMIT"), (observer.Error!.Stage, observer.Error.Code));
    }

    [Fact]
    public async Task DataThatIsNotAnObjectIsInvalidData()
    {
        // A JSON array is valid JSON but not an object, so the server refuses it with 400.
        var failure = await Assert.ThrowsAsync<ReportServerException>(() => standIn.Renderer().RenderAsync(Text(Invoice), Text("[1, 2]")));

        Assert.Equal(("RENDER_INVALID_DATA", HttpStatusCode.BadRequest), (failure.Code, failure.StatusCode));
    }

    [Fact]
    public async Task WrongTokenAndAServerThatIsNotRunningFailInInit()
    {
        var observer = new RecordingObserver();
        // The server rejects this token before any stage starts, so the observer sees Init.
        var unauthorized = await Assert.ThrowsAsync<ReportServerException>(() => standIn.Renderer(observer, "nrp_wrong").RenderAsync(Text(Invoice), Text(Data)));
        Assert.Equal(("AUTH_UNAUTHORIZED", "Init"), (unauthorized.Code, observer.Error!.Stage));

        // Port 0 lets the OS pick a free port, and stopping the listener at once leaves a port
        // where, most likely, nothing listens, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var stopped = new ReportServerRenderer(NetReporterClient.CreateHttpClient(Options(new Uri($"http://127.0.0.1:{port}/api"))));
        var unavailable = await Assert.ThrowsAsync<ReportServerException>(() => stopped.RenderAsync(Text(Invoice), Text(Data)));
        // A refused connection maps to the same unavailable code as a 502 from a proxy.
        Assert.Equal("REPORTSERVER_UNAVAILABLE", unavailable.Code);
    }
}
