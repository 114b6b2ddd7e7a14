using System.Runtime.InteropServices;
using PresentSync;

// Headless start of the back end: the web host inside BackendServer takes SIGINT/SIGTERM for itself,
// so the signals are observed here too, to end the process.
using var server = new BackendServer();
var port = await server.StartAsync();
Console.WriteLine($"PresentSync back end listening on port {port}");

var stop = new TaskCompletionSource();
using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
