namespace NetReporter.Bindings;

/// <summary>Závažnost diagnostiky bindingu.</summary>
public enum BindingDiagSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>Diagnostika bindingu dat: závažnost, zpráva a JSON Pointer do dat.</summary>
public sealed record BindingDiagnostic(BindingDiagSeverity Severity, string Message, string JsonPath)
{
    /// <summary>Strojový kód diagnostiky (např. <c>BINDING_VALUE_MISSING</c>).</summary>
    public string? Code { get; init; }
}
