// STAND-IN for NetReporter.Server's template tools: the "Template tools" part of ../shared/reportserver-standin.md.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NetReporter.Client.Wire;

namespace ReportServer;

internal static class TemplateToolsEndpoints
{
    private const int MaxBindingDiagnostics = 100;

    public static void Map(RouteGroupBuilder tools)
    {
        tools.MapPost("validate", (TemplateToolsRequest request) =>
        {
            var template = Template.Parse(request.TemplateJson, Template.SeverityOf(request.ValidationMode, "strict"));
            return Results.Json(new TemplateValidationResultResponse(!template.HasErrors,
                template.Diagnostics.Count(d => d.Severity == "Error"), template.Diagnostics.Count(d => d.Severity == "Warning"), template.Diagnostics));
        });

        tools.MapPost("validate-data", (TemplateDataValidationRequest request) =>
        {
            var severity = Template.SeverityOf(request.ValidationMode, "strict");
            var template = Template.Parse(request.TemplateJson, severity);
            if (ReportServerApp.Refuse(request.Data, template) is { } refusal)
                return refusal;
            var diagnostics = new List<RenderBindingDiagnosticResponse>();
            var length = template.Pages.Sum(page => (long)Template.Fill(page, request.Data, severity, diagnostics).Length);
            var (kept, omitted, errors) = ReportServerApp.Keep(diagnostics, MaxBindingDiagnostics);
            return Results.Json(new TemplateDataValidationResponse(errors == 0, errors == 0 ? length : null,
                errors == 0 ? null : $"{errors} binding errors", kept, omitted));
        });

        tools.MapPost("data-contract", (TemplateToolsRequest request) =>
        {
            var template = Template.Parse(request.TemplateJson, Template.SeverityOf(request.ValidationMode, "strict"));
            var (root, issues) = Field.ContractOf(template);
            return Results.Json(new DataContractResponse(!template.HasErrors && issues.Count == 0, template.Name,
                template.Culture ?? "", root.ToResponse(), issues, template.Diagnostics));
        });

        tools.MapPost("sample-data", (SampleDataRequest request) =>
        {
            var template = Template.Parse(request.TemplateJson, "Error");
            var (root, issues) = Field.ContractOf(template);
            var options = request.Options ?? new SampleDataOptionsRequest();
            var sample = new Sample(options.ArrayItemCount ?? 2, options.NestedArrayItemCount ?? 1,
                options.ReferenceDate ?? DateTime.UtcNow.ToString("yyyy-MM-dd"));
            var json = template.HasErrors
                ? null
                : sample.Of(root, 1, 0).ToJsonString(new JsonSerializerOptions { WriteIndented = options.Indented ?? true });
            return Results.Json(new SampleDataResponse(!template.HasErrors && issues.Count == 0, json, issues, template.Diagnostics));
        });

        tools.MapPost("isdoc", (IsdocComposeRequest request) =>
        {
            var severity = Template.SeverityOf(request.ValidationMode, "strict");
            var template = Template.Parse(request.TemplateJson, severity);
            if (ReportServerApp.Refuse(request.Data, template) is { } refusal)
                return refusal;
            if (template.Isdoc is null)
                return Results.Json(new IsdocComposeResponse(false, null, null, "The template has no isdoc mapping.", template.Diagnostics, []));

            var diagnostics = new List<RenderBindingDiagnosticResponse>();
            XNamespace isdoc = "http://isdoc.cz/namespace/2013";
            var invoice = new XElement(isdoc + "Invoice", new XAttribute("xmlns", isdoc.NamespaceName), new XAttribute("version", "6.0.2"),
                template.Isdoc.Select(item => new XElement(isdoc + item.Key, Template.Fill(item.Text, request.Data, severity, diagnostics))));
            var (kept, omitted, errors) = ReportServerApp.Keep(diagnostics, MaxBindingDiagnostics);
            return Results.Json(errors > 0
                ? new IsdocComposeResponse(false, null, null, $"{errors} binding errors", template.Diagnostics, kept, omitted)
                : new IsdocComposeResponse(true, (template.Name ?? "invoice") + ".isdoc", Convert.ToBase64String(Encoding.UTF8.GetBytes(invoice.ToString())),
                    null, template.Diagnostics, kept, omitted));
        });
    }

    /// <summary>Sample values that follow the contract; n is the item's 1-based number (1 outside arrays).</summary>
    private sealed record Sample(int ArrayItemCount, int NestedArrayItemCount, string ReferenceDate)
    {
        public JsonNode Of(Field field, int n, int arrayDepth) => field.Kind switch
        {
            "object" => new JsonObject(field.Properties.Select(property => KeyValuePair.Create(property.Name, (JsonNode?)Of(property, n, arrayDepth)))),
            "array" => new JsonArray(Enumerable.Range(1, arrayDepth == 0 ? ArrayItemCount : NestedArrayItemCount)
                .Select(item => (JsonNode?)Of(field.Items!, item, arrayDepth + 1)).ToArray()),
            "number" => JsonValue.Create(n),
            "boolean" => JsonValue.Create(true),
            "date" => JsonValue.Create(ReferenceDate),
            _ => JsonValue.Create($"{field.Name} {n}"),
        };
    }
}

/// <summary>A field of a template's data contract, built from the template's bindings.</summary>
internal sealed class Field(string name, string path, string kind = "string")
{
    public string Name { get; } = name;

    public string Path { get; } = path;

    public string Kind { get; set; } = kind;

    public bool Annotated { get; set; }

    public List<Field> Properties { get; } = [];

    public Field? Items { get; set; }

    public List<string> UsedAt { get; } = [];

    public DataFieldResponse ToResponse() => new(Name, Path, Kind, Annotated ? "annotated" : "inferred", null,
        Kind == "date" ? "yyyy-MM-dd" : null, Properties.Select(property => property.ToResponse()).ToList(), Items?.ToResponse(), UsedAt, []);

    public static (Field Root, List<TemplateValidationDiagnosticResponse> Issues) ContractOf(Template template)
    {
        var root = new Field("", "", "object");
        var issues = new List<TemplateValidationDiagnosticResponse>();
        foreach (var (place, text) in template.Places)
        {
            foreach (Match match in Template.BindingPattern().Matches(text))
            {
                var binding = Binding.Of(match);
                if (!binding.IsValid) continue;
                var field = root;
                var segments = binding.Segments;
                for (var index = 0; index < segments.Length; index++)
                {
                    var (name, isArray) = segments[index];
                    var child = field.Properties.Find(property => property.Name == name);
                    if (child is null)
                        field.Properties.Add(child = new Field(name, field.Path + "/" + Template.Escape(name)));
                    if (isArray)
                    {
                        child.Kind = "array";
                        child = child.Items ??= new Field(name, child.Path + "/0");
                    }

                    if (index < segments.Length - 1) child.Kind = "object";
                    field = child;
                }

                if (binding.Kind is not null && field.Annotated && field.Kind != binding.Kind)
                    issues.Add(new("Warning", $"'{binding.Path}' is annotated both {field.Kind} and {binding.Kind}.", field.Path, "CONTRACT_KIND_CONFLICT", null));
                else if (binding.Kind is not null && !field.Annotated)
                    (field.Kind, field.Annotated) = (binding.Kind, true);
                if (!field.UsedAt.Contains(place)) field.UsedAt.Add(place);
            }
        }

        return (root, issues);
    }
}
