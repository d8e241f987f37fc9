// Starts the stand-ins of stubs/ on 127.0.0.1 for a person trying the service by hand: the billing checkout API
// (BillingStub) and the vendor's update feed, feedback relay and telemetry ingest (OutboundStub, serving the feed file
// named on the command line). Prints the settings to export for the service, then runs until stopped (Ctrl+C).
using Valvoria.Stubs.Billing;
using Valvoria.Stubs.Outbound;

using var billing = new BillingStub();
using var outbound = new OutboundStub { FeedFile = args.Length > 0 ? Path.GetFullPath(args[0]) : null };
Console.WriteLine($"export VALVORIA_LS_API_URL={billing.Url}");
Console.WriteLine($"export VALVORIA_UPDATE_FEED_URL={outbound.Url}/feed.json");
Console.WriteLine($"export VALVORIA_FEEDBACK_URL={outbound.Url}/feedback");
Console.WriteLine($"export VALVORIA_TELEMETRY_URL={outbound.Url}/ingest");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
