using System.Runtime.InteropServices;
using PelreZo.ServerShared;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;

namespace PelreZo.FileDropApp;

/// <summary>
/// The start of the FileDrop program: it runs the portal until Ctrl+C or SIGTERM
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        var webService = await Start();
        var stopped = new TaskCompletionSource();
        void Stop(PosixSignalContext signal)
        {
            signal.Cancel = true;
            stopped.TrySetResult();
        }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        await stopped.Task;
        webService.Stop();
    }

    /// <summary>
    /// Initialises the settings, hands in the stand-ins and starts the web service
    /// </summary>
    public static async Task<IFileDropWebServerService> Start()
    {
        Logger.Instance.RegisterWriter(new FileLogger(DirectoryHelper.LoggingDirectory, "PelreZo", true));
        await ServiceLoader.Load<FileDropSettingsService>().Initialize();
        ServiceLoader.Register<IEmailService>(new FileEmailService());
        ProcessingStandIn.Start();
        IFileDropWebServerService webService = new FileDropWebService();
        webService.Start();
        return webService;
    }
}
