using PelreZo.ServerShared.Services;

namespace PelreZo.Services;

/// <summary>
/// Service that monitors the PelreZo system
/// </summary>
public class PelreZoSystemMonitorService : SystemMonitorService
{
    private SystemUsageReader sysUsageReader;

    public PelreZoSystemMonitorService(SseEventBroker broker, TimeSpan? interval = null) : base(broker, interval)
    {
    }

    protected override double GetCpuUsage()
    {
        sysUsageReader ??= new(forceSlowMethod: true); // FF is the only app using hardware, we can use the harsh method
        return sysUsageReader.GetCpuUsage();
    }

    /// <summary>
    /// Gets the memory usage
    /// this is different to Windows monitor as we get the internal .NET memory to much more accurately display the memory usage of this running instance
    /// </summary>
    /// <returns>the memory usage</returns>
    protected override (long Max, long Current) GetMemoryUsage()
    {
        // Passing true forces a full collection before reading, so each sample blocks briefly and
        // counts only live managed memory.
        long actual = GC.GetTotalMemory(true);
        long max;
        // The ceiling steps with use, e.g. 300 MB shows against 500 MB; above 1 GB the base
        // class's maximum applies.
        if (actual > 1_000_000_000)
        {
            max = base.GetMemoryUsage().Max;
        }
        else if (actual > 500_000_000)
            max = 1_000_000_000;
        else if(actual > 100_000_000)
            max = 500_000_000;
        else
            max = 100_000_000;
        
        return new(max, actual);
    }

    protected override string BroadcastEvent => "ffInfo";
}
