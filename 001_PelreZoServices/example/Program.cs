// Prints the system monitor's ffInfo events, one a second, as server-sent events on standard output.
// Usage: dotnet run --project 001_PelreZoServices/example [count]
using PelreZo.ServerShared.Services;
using PelreZo.Services;

int count = args.Length > 0 ? int.Parse(args[0]) : 3;
var broker = new SseEventBroker();
broker.Subscribe(Console.OpenStandardOutput());
using (new PelreZoSystemMonitorService(broker, TimeSpan.FromSeconds(1)))
    await Task.Delay(TimeSpan.FromSeconds(count + 0.5));
