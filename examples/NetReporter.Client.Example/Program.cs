// Renders an invoice on ReportServer. Settings: NetReporterClient:BaseAddress and NetReporterClient:ApiToken,
// and optionally Template, Data and Output (files).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NetReporter;
using NetReporter.Runtime.Abstractions;

// Builds a generic host with the NetReporter client configured from settings, opens the template
// and data files (falling back to the example paths), prints each template diagnostic, then
// renders the document and copies it into the output file.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddNetReporterClient(builder.Configuration);
using var host = builder.Build();
await host.StartAsync(); // bad settings fail here

await using var template = File.OpenRead(builder.Configuration["Template"] ?? "examples/invoice.template.json");
await using var data = File.OpenRead(builder.Configuration["Data"] ?? "examples/invoice.data.json");
var output = builder.Configuration["Output"] ?? "invoice.pdf";

// Validation runs in the default Strict mode, and its result is only printed: the render below
// runs whether or not Success is true.
var validation = await host.Services.GetRequiredService<ITemplateTools>().ValidateTemplateAsync(template);
foreach (var diagnostic in validation.Diagnostics)
    Console.WriteLine($"{diagnostic.Severity} {diagnostic.Code} at '{diagnostic.JsonPath}': {diagnostic.Message}");

// The nested await using blocks dispose the rendered stream and the output file before its length
// is read, so the printed size is the size of the flushed file.
await using (var document = await host.Services.GetRequiredService<IReportRenderer>().RenderAsync(template, data))
await using (var file = File.Create(output))
    await document.CopyToAsync(file);
Console.WriteLine($"{output}: {new FileInfo(output).Length} bytes");
await host.StopAsync();
