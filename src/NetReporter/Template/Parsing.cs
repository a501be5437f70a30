namespace NetReporter.Template.Parsing;

/// <summary>Přísnost validace šablony a bindingů: určuje závažnost nalezených problémů.</summary>
public enum ParserValidationMode
{
    None,
    Warn,
    Strict
}
