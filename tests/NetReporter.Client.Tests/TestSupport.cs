using System.Text;
using NetReporter.Client;
using NetReporter.Runtime.Abstractions;

namespace NetReporter.Client.Tests;

internal static class TestSupport
{
    public static MemoryStream Text(string text) => new(Encoding.UTF8.GetBytes(text));

    public static NetReporterClientOptions Options(Uri baseAddress, string apiToken = "nrp_test")
        => new() { BaseAddress = baseAddress, ApiToken = apiToken };
}

/// <summary>Answers every request as the test says and counts the requests.</summary>
internal sealed class AnswerHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests++;
        return Task.FromResult(answer(request));
    }
}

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
