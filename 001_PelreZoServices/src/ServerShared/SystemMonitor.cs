using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace PelreZo.ServerShared
{
    /// <summary>
    /// The file drop web server, which the program starts and stops
    /// </summary>
    public interface IFileDropWebServerService
    {
        void Start();
        void Stop();
        void Restart();
    }
}

namespace PelreZo.ServerShared.Services
{
    /// <summary>
    /// Sends server-sent events to every subscribed stream
    /// </summary>
    public class SseEventBroker
    {
        private readonly List<Stream> streams = new();

        public void Subscribe(Stream stream)
        {
            lock (streams)
                streams.Add(stream);
        }

        /// <summary>
        /// Writes an event in SSE wire form to each stream, dropping a stream that fails
        /// </summary>
        public async Task Broadcast(string eventName, string data)
        {
            var bytes = Encoding.UTF8.GetBytes($"event: {eventName}\ndata: {data}\n\n");
            Stream[] targets;
            lock (streams)
                targets = streams.ToArray();
            foreach (var stream in targets)
            {
                try
                {
                    await stream.WriteAsync(bytes);
                    await stream.FlushAsync();
                }
                catch (Exception)
                {
                    lock (streams)
                        streams.Remove(stream);
                }
            }
        }
    }

    /// <summary>
    /// Samples the CPU and memory use at an interval and broadcasts them
    /// </summary>
    public abstract class SystemMonitorService : IDisposable
    {
        private readonly SseEventBroker broker;
        private readonly Timer timer;
        private readonly SystemUsageReader reader = new(forceSlowMethod: false);

        protected SystemMonitorService(SseEventBroker broker, TimeSpan? interval)
        {
            this.broker = broker;
            var period = interval ?? TimeSpan.FromSeconds(5);
            timer = new Timer(_ => Sample(), null, period, period);
        }

        /// <summary>
        /// The name of the event the samples are broadcast under
        /// </summary>
        protected abstract string BroadcastEvent { get; }

        protected virtual double GetCpuUsage() => reader.GetCpuUsage();

        /// <summary>
        /// Gets the machine's memory and this process's use of it
        /// </summary>
        protected virtual (long Max, long Current) GetMemoryUsage()
            => (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, Process.GetCurrentProcess().WorkingSet64);

        private void Sample()
        {
            var memory = GetMemoryUsage();
            var data = JsonSerializer.Serialize(new { CpuUsage = GetCpuUsage(), MemoryUsage = memory.Current, MaxMemory = memory.Max });
            broker.Broadcast(BroadcastEvent, data).Wait();
        }

        public void Dispose() => timer.Dispose();
    }

    /// <summary>
    /// Reads the CPU use as a percentage
    /// </summary>
    /// <param name="forceSlowMethod">measure the whole system over a short sample, not this process's CPU time</param>
    public class SystemUsageReader(bool forceSlowMethod)
    {
        private TimeSpan lastCpuTime = Process.GetCurrentProcess().TotalProcessorTime;
        private DateTime lastSample = DateTime.UtcNow;

        public double GetCpuUsage()
        {
            if (forceSlowMethod && File.Exists("/proc/stat"))
            {
                var first = ReadProcStat();
                Thread.Sleep(250);
                var second = ReadProcStat();
                long total = second.Total - first.Total;
                return total <= 0 ? 0 : 100.0 * (total - (second.Idle - first.Idle)) / total;
            }

            var cpuTime = Process.GetCurrentProcess().TotalProcessorTime;
            var now = DateTime.UtcNow;
            double wall = (now - lastSample).TotalMilliseconds * Environment.ProcessorCount;
            double usage = wall <= 0 ? 0 : 100.0 * (cpuTime - lastCpuTime).TotalMilliseconds / wall;
            lastCpuTime = cpuTime;
            lastSample = now;
            return Math.Clamp(usage, 0, 100);
        }

        /// <summary>
        /// Reads the system's CPU times from the first line of /proc/stat, idle and iowait as idle
        /// </summary>
        private static (long Total, long Idle) ReadProcStat()
        {
            var values = File.ReadLines("/proc/stat").First()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            return (values.Take(8).Sum(), values[3] + values[4]);
        }
    }
}
