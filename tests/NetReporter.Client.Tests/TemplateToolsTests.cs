/*
 * Tests ReportServerTemplateTools against the in-process server: template validation by mode, data
 * validation, the data contract inferred from bindings, sample data generation, and ISDOC
 * composition from a template mapping. Most tests use the fixture's tools. Two build their own
 * client: one over AnswerHandler to show that malformed data is refused before any request, and
 * one over RecordingHandler to read the options body actually sent.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using NetReporter.Bindings;
using NetReporter.Common;
using NetReporter.Template.DataContract;
using NetReporter.Template.Parsing;
using static NetReporter.Client.Tests.StandIn;
using static NetReporter.Client.Tests.TestSupport;

namespace NetReporter.Client.Tests;

public class TemplateToolsTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public async Task ValidateTemplateGivesDiagnosticsBySeverityOfTheMode()
    {
        var tools = standIn.Tools();
        // Invoice is clean, so success comes with no diagnostics at all, not merely no errors.
        var good = await tools.ValidateTemplateAsync(Text(Invoice));
        Assert.True(good.Success);
        Assert.Empty(good.Diagnostics);

        // A binding to total with a money format is invalid, and its diagnostic points at the
        // first page's string.
        const string badBinding = """{"pages":["Total {{total:money}}"]}""";
        // Without a mode argument, the invalid binding is an Error and Success is false.
        var strict = await tools.ValidateTemplateAsync(Text(badBinding));
        var error = Assert.Single(strict.Diagnostics);
        // NodeId is the same pointer as JsonPath without its leading slash.
        Assert.Equal((false, DiagnosticSeverity.Error, "TEMPLATE_INVALID_BINDING", "/pages/0", "pages/0"),
            (strict.Success, error.Severity, error.Code, error.JsonPath, error.NodeId));

        // Warn mode reports the same problem as a warning, so Success is true with zero errors and
        // one warning.
        var warn = await tools.ValidateTemplateAsync(Text(badBinding), ParserValidationMode.Warn);
        Assert.Equal((true, 0, 1, DiagnosticSeverity.Warning), (warn.Success, warn.ErrorCount, warn.WarningCount, warn.Diagnostics[0].Severity));

        // Text that is not JSON yields a single TEMPLATE_INVALID_JSON diagnostic instead of an
        // exception.
        var notJson = await tools.ValidateTemplateAsync(Text("not json"));
        Assert.Equal((false, "TEMPLATE_INVALID_JSON"), (notJson.Success, notJson.Diagnostics.Single().Code));
    }

    [Fact]
    public async Task ValidateDataChecksEveryValueAndRefusesDataThatIsNotJson()
    {
        var tools = standIn.Tools();
        var complete = await tools.ValidateDataAsync(Text(Invoice), Text(Data));
        // OutputLength is the sum of the filled pages' text lengths, 20 + 15 = 35, with no page
        // separator counted.
        Assert.Equal((true, "Invoice F-7 for ACME".Length + "Items: Pen, Ink".Length), (complete.Success, complete.OutputLength));

        // Data validation counts a missing value as Error, where the default render counted it as
        // Info, so Success is false and OutputLength is null.
        var incomplete = await tools.ValidateDataAsync(Text(Invoice), Text("""{"number":"F-7","items":[]}"""));
        var missing = Assert.Single(incomplete.BindingDiagnostics);
        Assert.Equal((false, null, "BINDING_VALUE_MISSING", "/customer/name", BindingDiagSeverity.Error),
            (incomplete.Success, incomplete.OutputLength, missing.Code, missing.JsonPath, missing.Severity));

        // This handler would answer 200 to anything, so the zero request count below shows that
        // malformed data is caught on the client.
        var handler = new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var offline = new ReportServerTemplateTools(NetReporterClient.CreateHttpClient(Options(standIn.BaseAddress), handler));
        var invalid = await Assert.ThrowsAsync<ReportServerException>(() => offline.ValidateDataAsync(Text(Invoice), Text("{not json")));
        Assert.Equal(("RENDER_INVALID_DATA", 0), (invalid.Code, handler.Requests));
    }

    [Fact]
    public async Task DataContractIsTheFieldTreeOfTheBindings()
    {
        const string template = """
            {"name":"Order","culture":"cs-CZ","pages":["{{customer.name}} {{items[].name}} {{items[].price:number}}","{{issued:date}} {{issued:string}}"]}
            """;
        var contract = await standIn.Tools().GetDataContractAsync(Text(template));

        Assert.Equal(("Order", "cs-CZ"), (contract.TemplateName, contract.Culture));
        // Top-level fields come in the order the bindings first name them.
        Assert.Equal(["customer", "items", "issued"], contract.Root.Properties.Select(field => field.Name));
        var customer = contract.Root.Properties[0];
        var name = customer.Properties.Single();
        // An unannotated binding is inferred as String, and the path segment above it becomes an
        // Object.
        Assert.Equal((DataFieldKind.Object, "/customer/name", DataFieldKind.String, DataFieldKindSource.Inferred),
            (customer.Kind, name.Path, name.Kind, name.KindSource));
        // UsedAt lists pointers to the template strings that bind the field.
        Assert.Equal(["/pages/0"], name.UsedAt);
        var items = contract.Root.Properties[1];
        // items[] becomes an Array whose Items node has path /items/0; price is its second
        // property after name.
        var price = items.Items!.Properties[1];
        Assert.Equal((DataFieldKind.Array, "/items/0", DataFieldKind.Object), (items.Kind, items.Items.Path, items.Items.Kind));
        // The :number annotation sets the kind and marks its source as Annotated rather than
        // Inferred.
        Assert.Equal(("price", "/items/0/price", DataFieldKind.Number, DataFieldKindSource.Annotated), (price.Name, price.Path, price.Kind, price.KindSource));
        var issued = contract.Root.Properties[2];
        // issued is bound both as date and as string; the contract keeps Date with a yyyy-MM-dd
        // format and no hint, and the disagreement becomes one warning.
        Assert.Equal((DataFieldKind.Date, DataFieldKindSource.Annotated, "yyyy-MM-dd", (DataFieldHint?)null), (issued.Kind, issued.KindSource, issued.Format, issued.Hint));
        var conflict = Assert.Single(contract.Issues);
        Assert.Equal(("CONTRACT_KIND_CONFLICT", "/issued", DiagnosticSeverity.Warning), (conflict.Code, conflict.JsonPath, conflict.Severity));
    }

    [Fact]
    public async Task SampleDataFollowsTheOptionsAndSendsOnlyTheChangedOnes()
    {
        // Bindings inside nested arrays, to check item counts at both levels and the generated
        // values.
        const string template = """{"pages":["{{orders[].lines[].qty:number}} {{orders[].due:date}} {{orders[].code}}"]}""";
        var handler = new RecordingHandler();
        var tools = new ReportServerTemplateTools(NetReporterClient.CreateHttpClient(Options(standIn.BaseAddress, ApiToken), handler));
        // ArrayItemCount 3 sets the orders count and NestedArrayItemCount 1 sets the lines count
        // inside each order.
        var options = new SampleDataOptions { ArrayItemCount = 3, NestedArrayItemCount = 1, ReferenceDate = new DateOnly(2026, 1, 31) };

        var sample = await tools.GenerateSampleDataAsync(Text(template), options);

        var orders = JsonNode.Parse(sample.Json!)!["orders"]!.AsArray();
        Assert.Equal(3, orders.Count);
        Assert.All(orders, order => Assert.Single(order!["lines"]!.AsArray()));
        // The second order's due date equals ReferenceDate, its code carries 2, and its only line
        // has qty 1.
        Assert.Equal(("2026-01-31", "code 2", 1), ((string)orders[1]!["due"]!, (string)orders[1]!["code"]!, (int)orders[1]!["lines"]![0]!["qty"]!));
        var sent = JsonNode.Parse(handler.Bodies.Single())!["options"]!.AsObject();
        // NestedArrayItemCount 1 is left out of the body, so the client treats it as unchanged,
        // and the sent keys are camelCase.
        Assert.Equal(["arrayItemCount", "referenceDate"], sent.Select(option => option.Key));
    }

    [Fact]
    public async Task IsdocIsComposedFromTheMappingOnly()
    {
        // The isdoc object maps element names to bindings, and the template name F-7 also gives
        // the file name.
        const string template = """{"name":"F-7","pages":["Invoice"],"isdoc":{"ID":"{{number}}","IssueDate":"{{issued:date}}"}}""";
        var tools = standIn.Tools();

        var composed = await tools.ComposeIsdocAsync(Text(template), Text("""{"number":"F-7","issued":"2026-12-10"}"""));

        XNamespace isdoc = "http://isdoc.cz/namespace/2013";
        // Content is UTF-8 XML whose root children sit in the ISDOC namespace.
        var invoice = XDocument.Parse(Encoding.UTF8.GetString(composed.Content!)).Root!;
        Assert.Equal((true, "F-7.isdoc"), (composed.IsComposed, composed.FileName));
        Assert.Equal(("F-7", "2026-12-10"), (invoice.Element(isdoc + "ID")!.Value, invoice.Element(isdoc + "IssueDate")!.Value));

        // Invoice has no isdoc mapping, so the result reports an error and has no content instead
        // of throwing.
        var withoutMapping = await tools.ComposeIsdocAsync(Text(Invoice), Text(Data));
        Assert.Equal((false, null), (withoutMapping.IsComposed, withoutMapping.Content));
        Assert.NotNull(withoutMapping.Error);
    }
}
