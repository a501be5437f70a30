/*
 * Checks that RenderAsync rejects inconsistent RenderOptions before it sends anything, and how
 * failing HTTP answers become ReportServerException codes and observer errors. Each test builds a
 * ReportServerRenderer over an HttpClient whose handler answers locally, so status codes and
 * request counts are fully controlled. SilentDetailHandler adds a render failure whose follow-up
 * GET never answers, to show that the failure still surfaces with its own error.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using NetReporter.Runtime.Abstractions;
using static NetReporter.Client.Tests.TestSupport;

namespace NetReporter.Client.Tests;

/// <summary>Option checks and the mapping of failing answers, on a handler in place of a server.</summary>
public class RenderOptionsAndFailureTests
{
    /// <summary>
    /// Builds the renderer over a client whose base address is never contacted, because the handler
    /// answers every request itself; the observer is passed on as given.
    /// </summary>
    private static ReportServerRenderer Renderer(AnswerHandler handler, RecordingObserver? observer = null)
        => new(NetReporterClient.CreateHttpClient(Options(new Uri("http://localhost/api")), handler), observer);

    [Fact]
    public async Task BadOptionsFailBeforeAnyRequestAndGoodOnesPass()
    {
        // Every request would get 503, so any option set that slipped past validation would show
        // up in handler.Requests rather than as the expected argument exception.
        var handler = new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var renderer = Renderer(handler);
        (RenderOptions Options, Type Expected)[] bad =
        [
            (new() { Format = (RenderFormat)42 }, typeof(ArgumentOutOfRangeException)),
            (new() { MaxPages = 0 }, typeof(ArgumentOutOfRangeException)),
            (new() { MaxBindingDiagnostics = -1 }, typeof(ArgumentOutOfRangeException)),
            (new() { Format = RenderFormat.Png, ImageDpi = 0 }, typeof(ArgumentOutOfRangeException)),
            (new() { Format = RenderFormat.Svg, PdfConformance = PdfConformance.PdfA3 }, typeof(ArgumentException)),
            (new() { Format = RenderFormat.Png, Attachments = [new PdfAttachment("data.xml", new byte[] { 1 })] }, typeof(ArgumentException)),
            (new() { Format = RenderFormat.Jpeg, Encryption = new PdfEncryption { UserPassword = "x" } }, typeof(ArgumentException)),
            (new() { Format = RenderFormat.Webp, EmbedData = true }, typeof(ArgumentException)),
            (new() { Format = RenderFormat.Svg, EmbedIsdoc = true }, typeof(ArgumentException)),
        ];
        // xUnit's non-generic ThrowsAsync matches the exact type. Out-of-range single values
        // (unknown format, zero pages, negative diagnostic limit, zero DPI) must raise
        // ArgumentOutOfRangeException, and PDF-only features asked of PNG, JPEG, WebP or SVG must
        // raise plain ArgumentException.
        foreach (var (options, expected) in bad)
            await Assert.ThrowsAsync(expected, () => renderer.RenderAsync(Text("{}"), Text("{}"), options));
        // Zero requests after all nine cases shows that every check runs on the client before any
        // send.
        Assert.Equal(0, handler.Requests);

        // Valid despite the edge values: a limit of 0 is allowed where -1 is not, and EmbedData
        // false is allowed for an image format where true is not.
        var good = new RenderOptions { Format = RenderFormat.Png, ImageDpi = 300, ImageQuality = ImageQuality.Low, EmbedData = false, MaxBindingDiagnostics = 0 };
        // The 503 still makes it throw, but now as ReportServerException, so these options passed
        // validation.
        await Assert.ThrowsAsync<ReportServerException>(() => renderer.RenderAsync(Text("{}"), Text("{}"), good));
        // Exactly one request went out, and no retry followed the 503.
        Assert.Equal(1, handler.Requests);
    }

    [Fact]
    public async Task RateLimitWithoutBodyIsAnInitFailureWithRetryAfter()
    {
        var observer = new RecordingObserver();
        // A 429 with a Retry-After of 7 seconds and no body, so the code must come from the status
        // alone and the delay from the header.
        var renderer = Renderer(new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.TooManyRequests)
        {
            Headers = { RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(7)) },
        }), observer);

        var failure = await Assert.ThrowsAsync<ReportServerException>(() => renderer.RenderAsync(Text("{}"), Text("{}")));

        Assert.Equal(("RATE_LIMIT_EXCEEDED", HttpStatusCode.TooManyRequests, TimeSpan.FromSeconds(7)), (failure.Code, failure.StatusCode, failure.RetryAfter));
        // A failure before the server has taken the job is reported to the observer under the Init
        // stage and category, with the pipeline's own code instead of the HTTP one.
        Assert.Equal(("Init", PipelineErrorCategory.Init, "NRP-PIPE-INIT-FAILED"), (observer.Error!.Stage, observer.Error.Category, observer.Error.Code));
    }

    [Fact]
    public async Task AnswersThatAreNotTheServersAreMappedByStatus()
    {
        // A 502 carrying HTML, with no server error body to read, so the status alone decides the
        // code.
        var proxy = Renderer(new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.BadGateway)
        {
            Content = new StringContent("<html><body>Bad Gateway</body></html>", Encoding.UTF8, "text/html"),
        }));
        var unavailable = await Assert.ThrowsAsync<ReportServerException>(() => proxy.RenderAsync(Text("{}"), Text("{}")));
        Assert.Equal("REPORTSERVER_UNAVAILABLE", unavailable.Code);

        // A 200 carrying HTML cannot be read as SVG pages, so it is reported as an unexpected
        // response instead of a success.
        var notJson = Renderer(new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("<html>sign in</html>", Encoding.UTF8, "text/html"),
        }));
        var unexpected = await Assert.ThrowsAsync<ReportServerException>(() => notJson.RenderSvgPagesAsync(Text("{}"), Text("{}")));
        Assert.Equal("REPORTSERVER_UNEXPECTED_RESPONSE", unexpected.Code);
    }

    [Fact]
    public async Task FailedRenderKeepsItsErrorWhenItsDiagnosticsDoNotCome()
    {
        var observer = new RecordingObserver();
        var renderer = new ReportServerRenderer(
            NetReporterClient.CreateHttpClient(Options(new Uri("http://localhost/api")), new SilentDetailHandler()), observer);

        // The 422 body names RENDER_PAGE_LIMIT_EXCEEDED, which surfaces as the dedicated exception
        // even though the GET for the job's detail hangs.
        await Assert.ThrowsAsync<RenderPageLimitExceededException>(() => renderer.RenderAsync(Text("{}"), Text("{}")));

        Assert.Equal(("Render", "NRP-PIPE-RENDER-PAGE-LIMIT"), (observer.Error!.Stage, observer.Error.Code));
        // The detail that would carry binding diagnostics never arrived, yet the error keeps its
        // page-limit code and an empty diagnostics list.
        Assert.Empty(observer.Error.BindingDiagnostics);
    }

    /// <summary>Fails the render with a job id and never answers the job's detail.</summary>
    private sealed class SilentDetailHandler : HttpMessageHandler
    {
        /// <summary>
        /// Only the GET is held, and Task.Delay with Timeout.Infinite ends only when the client's
        /// token is cancelled. Every other request gets the 422 with a fresh job id.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Get)
                await Task.Delay(Timeout.Infinite, cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.UnprocessableEntity)
            {
                Content = new StringContent($$"""{"code":"RENDER_PAGE_LIMIT_EXCEEDED","message":"Too many pages.","renderJobId":"{{Guid.NewGuid()}}"}""", Encoding.UTF8, "application/json"),
            };
        }
    }
}
