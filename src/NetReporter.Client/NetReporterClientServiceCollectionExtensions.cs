/*
 * Registers a ReportServer client in DI. Both public overloads first set up
 * NetReporterClientOptions, from a delegate or bound from configuration, and then share AddCore.
 * AddCore validates those options with FindProblems, configures a named HttpClient from them and
 * replaces the IReportRenderer and ITemplateTools registrations with ReportServer-backed services,
 * each built with a client from IHttpClientFactory.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetReporter;
using NetReporter.Client;
using NetReporter.Runtime.Abstractions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>DI registrace klienta ReportServeru. Zaregistruje <see cref="IReportRenderer"/>
/// (nahradí lokální renderer) a <see cref="ITemplateTools"/>.</summary>
public static class NetReporterClientServiceCollectionExtensions
{
    /// <summary>Programově: <code>services.AddNetReporterClient(o => { o.BaseAddress = …; o.ApiToken = …; });</code></summary>
    public static IHttpClientBuilder AddNetReporterClient(this IServiceCollection services, Action<NetReporterClientOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        services.AddOptions<NetReporterClientOptions>().Configure(configure);
        return AddCore(services);
    }

    /// <summary>Z konfigurace: sekce <c>NetReporterClient</c>,
    /// nebo, pokud ta neexistuje, celá konfigurace
    /// (<c>BaseAddress</c>, <c>ApiToken</c>, …).</summary>
    public static IHttpClientBuilder AddNetReporterClient(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection(NetReporterClientOptions.DefaultSectionName);
        services.AddOptions<NetReporterClientOptions>()
                .Bind(section.Exists() ? section : configuration);
        return AddCore(services);
    }

    private static IHttpClientBuilder AddCore(IServiceCollection services)
    {
        // TryAddEnumerable skips an identical validator registration, so calling
        // AddNetReporterClient twice still runs one validation per check.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<NetReporterClientOptions>, NetReporterClientOptionsValidator>());
        services.AddOptions<NetReporterClientOptions>()
                .ValidateOnStart(); // chyba nastavení vyskočí hned při startu, ne až při prvním pokusu o render

        // The lambda reads IOptions<>.Value each time a client is created; because IOptions is a
        // singleton, later changes to the options are not seen once they are first read.
        var http = services.AddHttpClient(NetReporterClient.HttpClientName)
            .ConfigureHttpClient((serviceProvider, client) =>
                NetReporterClient.Configure(client, serviceProvider.GetRequiredService<IOptions<NetReporterClientOptions>>().Value));

        // Nahradit výchozí IReportRenderer i ITemplateTools.
        services.Replace(ServiceDescriptor.Transient<IReportRenderer>(serviceProvider => new ReportServerRenderer(
            CreateHttpClient(serviceProvider),
            serviceProvider.GetService<IReportPipelineObserver>(),
            serviceProvider.GetService<ILogger<ReportServerRenderer>>())));
        services.Replace(ServiceDescriptor.Transient<ITemplateTools>(serviceProvider => new ReportServerTemplateTools(
            CreateHttpClient(serviceProvider),
            serviceProvider.GetService<ILogger<ReportServerTemplateTools>>())));

        // Returning the builder lets callers add handlers or other configuration to the named
        // client.
        return http;
    }

    private sealed class NetReporterClientOptionsValidator : IValidateOptions<NetReporterClientOptions>
    {
        public ValidateOptionsResult Validate(string? name, NetReporterClientOptions options)
        {
            // The options name is ignored, so every named instance is checked by the same rules.
            var problems = options.FindProblems();
            return problems.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(problems);
        }
    }

    /// <summary>
    /// Each call yields a new HttpClient from the factory, so each transient service resolution
    /// gets its own client.
    /// </summary>
    private static HttpClient CreateHttpClient(IServiceProvider serviceProvider)
        => serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient(NetReporterClient.HttpClientName);
}
