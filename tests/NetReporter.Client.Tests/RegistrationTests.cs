/*
 * Three ways of getting a NetReporter client are tested against the server whose address the class
 * fixture supplies: an HttpClient created directly, registration from configuration, and
 * registration in code. Each way renders the same invoice template and data, then compares the
 * text read back from the document. The failure checks cover options the client must refuse: a
 * blank token, a token without the 'nrp_' prefix, and a code registration with no token at all.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NetReporter.Runtime.Abstractions;
using static NetReporter.Client.Tests.StandIn;
using static NetReporter.Client.Tests.TestSupport;

namespace NetReporter.Client.Tests;

public class RegistrationTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public async Task CreateHttpClientRendersAndRefusesBadOptions()
    {
        using var client = NetReporterClient.CreateHttpClient(Options(standIn.BaseAddress, ApiToken));
        var document = await new ReportServerRenderer(client).RenderAsync(Text(Invoice), Text(Data));
        // A form feed separates the two pages of the expected text, so both pages must come back
        // in order.
        Assert.Equal("Invoice F-7 for ACME\fItems: Pen, Ink", ReadText(document));

        // A token of only whitespace is refused as soon as the client is created, before any
        // request is sent, and the message names the ApiToken option.
        var noToken = Assert.Throws<ArgumentException>(() => NetReporterClient.CreateHttpClient(Options(standIn.BaseAddress, " ")));
        Assert.Contains("(ApiToken)", noToken.Message);
        var notAToken = Assert.Throws<ArgumentException>(() => NetReporterClient.CreateHttpClient(Options(standIn.BaseAddress, "password")));
        Assert.Contains("'nrp_'", notAToken.Message);
    }

    [Fact]
    public async Task ConfigurationRegistrationGivesTheServerImplementationsWithTheObserver()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["NetReporterClient:BaseAddress"] = standIn.BaseAddress.ToString(),
            ["NetReporterClient:ApiToken"] = ApiToken,
        }).Build();
        var observer = new RecordingObserver();
        // The observer is registered as a singleton so that the test can read its events after the
        // render, and the final assertion expects the last event to be the render's completion.
        var services = new ServiceCollection().AddSingleton<IReportPipelineObserver>(observer);
        services.AddNetReporterClient(configuration);
        using var provider = services.BuildServiceProvider();

        var renderer = Assert.IsType<ReportServerRenderer>(provider.GetRequiredService<IReportRenderer>());
        Assert.IsType<ReportServerTemplateTools>(provider.GetRequiredService<ITemplateTools>());
        Assert.Equal("Invoice F-7 for ACME\fItems: Pen, Ink", ReadText(await renderer.RenderAsync(Text(Invoice), Text(Data))));
        Assert.Equal("render completed", observer.Events.Last());
    }

    [Fact]
    public async Task CodeRegistrationRendersAndRefusesOptionsWithoutToken()
    {
        var services = new ServiceCollection();
        services.AddNetReporterClient(options => { options.BaseAddress = standIn.BaseAddress; options.ApiToken = ApiToken; });
        using var provider = services.BuildServiceProvider();
        Assert.StartsWith("Invoice F-7", ReadText(await provider.GetRequiredService<IReportRenderer>().RenderAsync(Text(Invoice), Text(Data))));

        var withoutToken = new ServiceCollection();
        withoutToken.AddNetReporterClient(options => options.BaseAddress = standIn.BaseAddress);
        // Building the provider without a token succeeds, because the options are validated only
        // when the renderer is resolved, and that step throws an OptionsValidationException naming
        // ApiToken.
        using var badProvider = withoutToken.BuildServiceProvider();
        var failure = Assert.Throws<OptionsValidationException>(() => badProvider.GetRequiredService<IReportRenderer>());
        Assert.Contains("ApiToken", failure.Message);
    }
}
