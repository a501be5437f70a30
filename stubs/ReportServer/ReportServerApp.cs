// STAND-IN for NetReporter.Server's REST API: routes, auth and error body of ../shared/reportserver-standin.md.
using System.Collections.Concurrent;
using System.Security;
using System.Text;
using System.Text.Json;
using NetReporter.Client.Wire;

namespace ReportServer;

public static class ReportServerApp
{
    private static readonly Dictionary<string, string> ContentTypes = new()
    {
        ["pdf"] = "application/pdf",
        ["svg"] = "image/svg+xml",
        ["png"] = "image/png",
        ["webp"] = "image/webp",
        ["jpeg"] = "image/jpeg",
    };

    /// <summary>Builds the stand-in from command-line args (<c>--urls</c>, <c>--ApiToken</c>).</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var apiToken = app.Configuration["ApiToken"];
        var jobs = new ConcurrentDictionary<Guid, RenderJobDetailResponse>();

        app.Use(async (context, next) =>
        {
            if (string.IsNullOrEmpty(apiToken) || context.Request.Headers.Authorization != $"Bearer {apiToken}")
                await Error(StatusCodes.Status401Unauthorized, "AUTH_UNAUTHORIZED", "A valid API token is needed.").ExecuteAsync(context);
            else
                await next(context);
        });

        var api = app.MapGroup("/api");
        api.MapPost("render/ad-hoc", (AdHocRenderRequest request, HttpContext context) => Render(request, context, jobs, pages: false));
        api.MapPost("render/ad-hoc/pages", (AdHocRenderRequest request, HttpContext context) => Render(request, context, jobs, pages: true));
        api.MapGet("render/jobs/{id:guid}", (Guid id) => jobs.TryGetValue(id, out var job)
            ? Results.Json(job)
            : Error(StatusCodes.Status404NotFound, "RENDER_JOB_NOT_FOUND", $"Render job {id} does not exist."));
        TemplateToolsEndpoints.Map(api.MapGroup("template-tools"));
        return app;
    }

    internal static IResult Error(int status, string code, string message,
        IReadOnlyList<TemplateValidationDiagnosticResponse>? diagnostics = null, Guid? renderJobId = null)
        => Results.Json(new ErrorResponse(code, message, diagnostics ?? [], renderJobId), statusCode: status);

    /// <summary>Steps 1 and 2 of a render: data that is not a JSON object, and a template with Errors.</summary>
    internal static IResult? Refuse(JsonElement data, Template template)
    {
        if (data.ValueKind != JsonValueKind.Object)
            return Error(StatusCodes.Status400BadRequest, "RENDER_INVALID_DATA", "The data is not a JSON object.");
        return template.HasErrors
            ? Error(StatusCodes.Status422UnprocessableEntity, "TEMPLATE_VALIDATION_FAILED", "The template is not valid.", template.Diagnostics)
            : null;
    }

    /// <summary>The binding diagnostics kept (the first <paramref name="max"/>), the count left out, and the count of Errors among all.</summary>
    internal static (List<RenderBindingDiagnosticResponse> Kept, int Omitted, int Errors) Keep(List<RenderBindingDiagnosticResponse> diagnostics, int max)
        => (diagnostics.Take(max).ToList(), Math.Max(diagnostics.Count - max, 0), diagnostics.Count(diagnostic => diagnostic.Severity == "Error"));

    private static IResult Render(AdHocRenderRequest request, HttpContext context,
        ConcurrentDictionary<Guid, RenderJobDetailResponse> jobs, bool pages)
    {
        var options = request.Options ?? new RenderOptionsRequest();
        var severity = Template.SeverityOf(options.ValidationMode, "none");
        var template = Template.Parse(request.TemplateJson, severity);
        if (Refuse(request.Data, template) is { } refusal)
            return refusal;

        var diagnostics = new List<RenderBindingDiagnosticResponse>();
        var texts = template.Pages.Select(page => Template.Fill(page, request.Data, severity, diagnostics)).ToList();
        var jobId = Guid.NewGuid();
        var (kept, omitted, errors) = Keep(diagnostics, options.MaxBindingDiagnostics ?? 100);
        var maxPages = options.MaxPages ?? 500;
        var failed = errors > 0 || texts.Count > maxPages;
        jobs[jobId] = new RenderJobDetailResponse(jobId, failed ? "Failed" : "Completed", kept, omitted);
        context.Response.Headers["X-Render-Job-Id"] = jobId.ToString();
        if (errors > 0)
            return Error(StatusCodes.Status422UnprocessableEntity, "RENDER_VALIDATION_FAILED", $"{errors} binding errors.", renderJobId: jobId);
        if (texts.Count > maxPages)
            return Error(StatusCodes.Status422UnprocessableEntity, "RENDER_PAGE_LIMIT_EXCEEDED",
                $"The document has {texts.Count} pages, more than MaxPages {maxPages}.", renderJobId: jobId);

        var format = options.Format ?? "pdf";
        var contentType = ContentTypes.GetValueOrDefault(format, "application/octet-stream");
        if (!pages)
        {
            context.Response.Headers["X-Render-Binding-Diagnostics"] = kept.Count.ToString();
            return Results.Bytes(Encoding.UTF8.GetBytes(string.Join('\f', texts)), contentType);
        }

        var isSvg = format == "svg";
        var rendered = texts.Select(text => isSvg
            ? $"<svg xmlns=\"http://www.w3.org/2000/svg\"><text x=\"10\" y=\"20\">{SecurityElement.Escape(text)}</text></svg>"
            : Convert.ToBase64String(Encoding.UTF8.GetBytes(text))).ToList();
        return Results.Json(new RenderPagesResponse(jobId, format, contentType, !isSvg, rendered, kept, omitted));
    }
}
