// STAND-IN for NetReporter.Server's templates: the stand-in's own small template format, not the real one.
using System.Text.Json;
using System.Text.RegularExpressions;
using NetReporter.Client.Wire;

namespace ReportServer;

/// <summary>A binding <c>{{a.b}}</c> or <c>{{items[].name:kind}}</c> in a template place (<c>/pages/0</c>, <c>/isdoc/ID</c>).</summary>
internal sealed record Binding(string Path, string? Kind)
{
    public static readonly string[] Kinds = ["string", "number", "boolean", "date"];

    /// <summary>The path's segments; a segment written <c>items[]</c> is the array <c>items</c>.</summary>
    public (string Name, bool IsArray)[] Segments => Path.Split('.')
        .Select(segment => segment.EndsWith("[]", StringComparison.Ordinal) ? (segment[..^2], true) : (segment, false)).ToArray();

    public bool IsValid => Path.Length > 0 && (Kind is null || Kinds.Contains(Kind));

    public static Binding Of(Match match)
    {
        var text = match.Groups[1].Value;
        var colon = text.IndexOf(':');
        return colon < 0 ? new(text.Trim(), null) : new(text[..colon].Trim(), text[(colon + 1)..].Trim());
    }
}

/// <summary>A parsed template: its pages, its ISDOC mapping and its template diagnostics.</summary>
internal sealed partial class Template
{
    [GeneratedRegex(@"\{\{(.*?)\}\}")]
    public static partial Regex BindingPattern();

    public string? Name { get; private set; }

    public string? Culture { get; private set; }

    public List<string> Pages { get; private set; } = [];

    public List<(string Key, string Text)>? Isdoc { get; private set; }

    public List<TemplateValidationDiagnosticResponse> Diagnostics { get; } = [];

    public bool HasErrors => Diagnostics.Any(d => d.Severity == "Error");

    /// <summary>Every place that holds text with bindings, by its JSON pointer.</summary>
    public IEnumerable<(string Place, string Text)> Places
        => Pages.Select((text, index) => ($"/pages/{index}", text))
            .Concat((Isdoc ?? []).Select(item => ("/isdoc/" + Escape(item.Key), item.Text)));

    /// <summary>The severity that a validation mode gives to every problem but the first two.</summary>
    public static string SeverityOf(string? mode, string absent) => (mode ?? absent).ToLowerInvariant() switch
    {
        "strict" => "Error",
        "warn" => "Warning",
        _ => "Info",
    };

    public static string Escape(string token) => token.Replace("~", "~0").Replace("/", "~1");

    public static Template Parse(string? json, string severity)
    {
        var template = new Template();
        JsonElement root = default;
        try
        {
            using var document = JsonDocument.Parse(json ?? "");
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            template.Diagnostics.Add(new("Error", "The template is not a JSON object.", "", "TEMPLATE_INVALID_JSON", null));
            return template;
        }

        template.Name = StringOf(root, "name");
        template.Culture = StringOf(root, "culture");
        if (!root.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array
            || pages.GetArrayLength() == 0 || pages.EnumerateArray().Any(page => page.ValueKind != JsonValueKind.String))
            template.Diagnostics.Add(new("Error", "The template has no pages, or a page that is not text.", "/pages", "TEMPLATE_NO_PAGES", null));
        else
            template.Pages = pages.EnumerateArray().Select(page => page.GetString()!).ToList();
        if (root.TryGetProperty("isdoc", out var isdoc) && isdoc.ValueKind == JsonValueKind.Object)
            template.Isdoc = isdoc.EnumerateObject().Select(item => (item.Name, item.Value.ToString())).ToList();

        foreach (var (place, text) in template.Places)
        {
            foreach (Match match in BindingPattern().Matches(text))
            {
                if (!Binding.Of(match).IsValid)
                    template.Diagnostics.Add(new(severity, $"Invalid binding '{match.Value}'.", place, "TEMPLATE_INVALID_BINDING", place[1..]));
            }
        }

        return template;
    }

    /// <summary>The text with its bindings filled in from the data; a value missing from the data adds a diagnostic.</summary>
    public static string Fill(string text, JsonElement data, string severity, List<RenderBindingDiagnosticResponse> diagnostics)
        => BindingPattern().Replace(text, match =>
        {
            var binding = Binding.Of(match);
            if (!binding.IsValid) return "";
            var values = new List<string>();
            var missing = new List<string>();
            Resolve(data, binding.Segments, 0, "", values, missing);
            diagnostics.AddRange(missing.Select(pointer =>
                new RenderBindingDiagnosticResponse(severity, $"The data has no value for '{binding.Path}'.", pointer, "BINDING_VALUE_MISSING")));
            return string.Join(", ", values);
        });

    private static void Resolve(JsonElement node, (string Name, bool IsArray)[] segments, int index, string pointer, List<string> values, List<string> missing)
    {
        if (index == segments.Length)
        {
            values.Add(node.ValueKind == JsonValueKind.String ? node.GetString()! : node.GetRawText());
            return;
        }

        var (name, isArray) = segments[index];
        pointer += "/" + Escape(name);
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(name, out var value)
            || value.ValueKind == JsonValueKind.Null || isArray && value.ValueKind != JsonValueKind.Array)
        {
            missing.Add(pointer + string.Concat(segments[(index + 1)..].Select(segment => "/" + Escape(segment.Name))));
            return;
        }

        if (!isArray)
        {
            Resolve(value, segments, index + 1, pointer, values, missing);
            return;
        }

        var item = 0;
        foreach (var element in value.EnumerateArray())
            Resolve(element, segments, index + 1, $"{pointer}/{item++}", values, missing);
    }

    private static string? StringOf(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
