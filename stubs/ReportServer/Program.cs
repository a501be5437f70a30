// STAND-IN: this program stands in for NetReporter.Server's REST API, which can't be had here.
// It draws nothing: it computes every answer from the request, as ../shared/reportserver-standin.md says.
await ReportServer.ReportServerApp.Build(args).RunAsync();
