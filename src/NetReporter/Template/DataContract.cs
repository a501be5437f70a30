using NetReporter.Common;

namespace NetReporter.Template.DataContract;

/// <summary>Datový kontrakt šablony: strom polí, která šablona z dat čte.</summary>
public sealed record TemplateDataContract(DataField Root, IReadOnlyList<Diagnostic> Issues, IReadOnlyList<Diagnostic> TemplateDiagnostics)
{
    public string? TemplateName { get; init; }

    public string Culture { get; init; } = "";
}

/// <summary>Jedno pole datového kontraktu; <see cref="Path"/> je JSON Pointer (RFC 6901).</summary>
public sealed record DataField(string Name, string Path, DataFieldKind Kind)
{
    public DataFieldKindSource KindSource { get; init; }

    public DataFieldHint? Hint { get; init; }

    public string? Format { get; init; }

    public IReadOnlyList<DataField> Properties { get; init; } = [];

    public DataField? Items { get; init; }

    public IReadOnlyList<string> UsedAt { get; init; } = [];

    public IReadOnlyList<string> ExampleValues { get; init; } = [];
}

public enum DataFieldKind
{
    Object,
    Array,
    String,
    Number,
    Boolean,
    Date
}

public enum DataFieldKindSource
{
    Annotated,
    Inferred
}

/// <summary>Nápověda k poli. Server zatím žádnou neposílá, proto nemá hodnoty.</summary>
public enum DataFieldHint
{
}

/// <summary>Volby generování ukázkových dat.</summary>
public sealed class SampleDataOptions
{
    public int ArrayItemCount { get; set; } = 2;

    public int NestedArrayItemCount { get; set; } = 1;

    public string? Culture { get; set; }

    public DateOnly? ReferenceDate { get; set; }

    public bool Indented { get; set; } = true;
}
