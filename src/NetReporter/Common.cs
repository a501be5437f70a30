namespace NetReporter.Common;

/// <summary>Závažnost diagnostiky šablony.</summary>
public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>Diagnostika šablony: závažnost, zpráva, JSON Pointer místa, uzel šablony a strojový kód.</summary>
public sealed record Diagnostic(DiagnosticSeverity Severity, string Message, string JsonPath, string? NodeId, string Code);
