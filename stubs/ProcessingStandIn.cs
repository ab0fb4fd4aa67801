// Stand-in for the processing engine, which runs flows on queued files and is not part of these
// projects: after a short pause it marks each queued file-drop file Processed, with its upload as
// the output, through LibraryFileService. It makes no thumbnails.
using PelreZo.Common;
using PelreZo.Managers;
using PelreZo.Services;
using PelreZo.Shared.Models;

namespace PelreZo.FileDropApp;

public static class ProcessingStandIn
{
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(2);
    private static Timer? timer;

    public static void Start() => timer ??= new Timer(_ => ProcessQueue().Wait(), null, Pause, Pause);

    private static async Task ProcessQueue()
    {
        var queued = await new LibraryFileManager().GetAll(new() { Status = FileStatus.Unprocessed, Rows = int.MaxValue });
        foreach (var file in queued.Where(x => x.Additional?.FileDropUserUid != null && x.DateCreated < DateTime.UtcNow - Pause))
        {
            try
            {
                file.Status = FileStatus.Processed;
                file.OutputPath = file.Name;
                file.FinalSize = new FileInfo(file.Name).Length;
                file.ProcessingEnded = DateTime.UtcNow;
                await ServiceLoader.Load<LibraryFileService>().Update(file);
            }
            catch (Exception ex)
            {
                Logger.Instance.ELog($"Processing stand-in failed on '{file.Name}': {ex.Message}");
            }
        }
    }
}
