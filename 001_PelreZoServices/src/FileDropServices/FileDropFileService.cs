using System.Linq;
using PelreZo.Shared.Models;
using PelreZo.ServerShared.Services;
using PelreZo.Managers;
using PelreZo.ServerShared.Models;
using PelreZo.Common;
using PelreZo.Plugin;
using System.Collections.Generic;
using PelreZo.Helpers;
using PelreZo.Shared;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PelreZo.Services.FileDropServices;

/// <summary>
/// Service for File Drop Services
/// </summary>
public class FileDropFileService
{
    /// <summary>
    /// Gets all the files for the file drop
    /// </summary>
    /// <param name="userUid">the file drop user UID</param>
    /// <param name="fileDropFlowUid">the file drop flow UID</param>
    /// <param name="status">the status</param>
    /// <param name="onlyExisting">only get existing files</param>
    /// <returns>a list of file drop files</returns>
    public async Task<List<FileDropFile>> GetFiles(Guid userUid, Guid? fileDropFlowUid = null, FileStatus? status = null, bool onlyExisting = false)
    {
        try
        {
            // Only the first 100 matching rows are fetched, so a user with more files sees a
            // truncated list, and the onlyExisting filter below works on those 100 only.
            var files = await new LibraryFileManager().GetAll(new () { FileDropUserUid = userUid, FileDropFlowUid = fileDropFlowUid, Status = status, Rows = 100 });
            // The disk check uses the output path when one is set, otherwise the original upload
            // path, so a file that has been processed counts as existing only if its output is
            // still on disk.
            if (onlyExisting)
                files = files.Where(x => File.Exists(x.OutputPath?.EmptyAsNull() ?? x.Name)).ToList();
            
            // Any exception here is logged and turned into an empty list, so callers cannot tell a
            // failure apart from a user with no files.
            return files.Select(FileDropFile.Create).ToList();
        }
        catch (Exception ex)
        {
            Logger.Instance.ELog("Failed getting file drop Files: " + ex.Message + Environment.NewLine + ex.StackTrace);
            return new ();
        }
    }

    /// <summary>
    /// Event raised when a file is added
    /// </summary>
    public event Action<LibraryFile> OnFileAdded;

    /// <summary>
    /// Adds a file from a file drop
    /// </summary>
    /// <param name="userUid">the user this is for</param>
    /// <param name="fileUid">the UID of the file</param>
    /// <param name="shortName">the short name of the file, this is the name of the file as uploaded</param>
    /// <param name="filePath">the full path to the file</param>
    /// <param name="fileDropFlowUid">the file drop flow UID</param>
    /// <param name="flow">the flow this is for</param>
    /// <param name="customVariables">custom variables</param>
    /// <param name="tokenCost">the cost of the file</param>
    /// <returns>true if added</returns>
    public async Task<PelreZo.Common.Result<LibraryFile>> AddFile(Guid userUid, Guid fileUid, string shortName, string filePath, Guid fileDropFlowUid, ObjectReference flow, Dictionary<string, object> customVariables, int tokenCost)
    {
        FileInfo fi = new FileInfo(filePath);
        if (fi.Exists == false)
            return PelreZo.Common.Result<LibraryFile>.Fail($"File does not exist");

        // A null or empty upload name falls back to the file name on disk.
        shortName = shortName?.EmptyAsNull() ?? fi.Name;
        
        // The file is always filed under the manual library with status Unprocessed; the drop
        // user, flow, display name and token cost ride along in Additional so the list and delete
        // checks can find them.
        var lf = new LibraryFile
        {
            Uid = fileUid,
            Status = FileStatus.Unprocessed,
            Name = filePath,
            LibraryUid = PelreZo.Shared.CommonVariables.ManualLibraryUid,
            FlowUid = flow.Uid,
            CreationTime = fi.CreationTimeUtc,
            LastWriteTime = fi.LastWriteTimeUtc,
            OriginalSize = fi.Length,
            CustomVariables = customVariables,
            RelativePath = filePath[(DirectoryHelper.ManualLibrary.Length + 1)..],
            Flow = new ObjectReference()
            {
                Name = flow.Name,
                Type = typeof(Flow).FullName,
                Uid = flow.Uid
            },
            Library = new ObjectReference()
            {
                Name = CommonVariables.ManualLibrary,
                Uid = CommonVariables.ManualLibraryUid,
                Type = typeof(Library).FullName
            },
            Additional = new ()
            {
                FileDropUserUid = userUid,
                FileDropFlowUid = fileDropFlowUid,
                ShortName = shortName,
                TokenCost = tokenCost
            }
        };
        
        // Subscribers to OnFileAdded are notified only after the row is stored, so a handler can
        // rely on the file being retrievable by its UID.
        await ServiceLoader.Load<LibraryFileService>().InsertDirectly(lf);
        this.OnFileAdded?.Invoke(lf);
        return lf;
    }

    /// <summary>
    /// Deletes a file from a FileDrop user
    /// </summary>
    /// <param name="fileUid">the UID of the file</param>
    /// <param name="userUid">the UID of the user</param>
    /// <returns>true is deleted, otherwise false</returns>
    public async Task<bool> DeleteFile(Guid fileUid, Guid userUid)
    {
        try
        {
            LibraryFileService libraryFileService = ServiceLoader.Load<LibraryFileService>();
            // A missing file reports success so that repeated deletes of the same UID stay
            // idempotent.
            var file = await libraryFileService.Get(fileUid);
            if (file == null)
                return true; // already deleted

            // Ownership is checked against the drop user recorded at upload; files with no
            // Additional data never match, so they cannot be deleted through this path.
            if (file.Additional?.FileDropUserUid != userUid)
                return false; // different user, cant delete
            
            await libraryFileService.Delete(file.Uid);
            return true;
        }
        catch(Exception ex)
        {
            // Any failure during lookup or delete is logged and reported as false.
            Logger.Instance.ELog("Failed deleting file drop file: " + ex.Message + Environment.NewLine + ex.StackTrace);
            return false;
        }
    }
}

/// <summary>
/// Flattened view of a LibraryFile for the drop portal, carrying only what the user list needs.
/// </summary>
public class FileDropFile
{
    public Guid Uid { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    
    public FileStatus Status { get; set; }
    public long OriginalSize { get; set; }
    public long FinalSize { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? ProcessingEnded { get; set; }
    
    public string MimeType { get; set; } = string.Empty;
    
    /// <summary>
    /// These flags are prefix matches on MimeType, which is empty when the file has no MIME type
    /// recorded, so every flag is then false.
    /// </summary>
    public bool IsImage => MimeType.StartsWith("image/");
    public bool IsVideo => MimeType.StartsWith("video/");
    public bool IsAudio => MimeType.StartsWith("audio/");
    public bool IsPdf => MimeType.StartsWith("application/pdf");
    public bool IsZip => MimeType.StartsWith("application/zip");

    /// <summary>
    /// The display name prefers the name given at upload and falls back to the file name of the
    /// stored path.
    /// </summary>
    internal static FileDropFile Create(LibraryFile file) => new()
    {
        Uid = file.Uid,
        Name = file.Additional?.ShortName?.EmptyAsNull() ?? new FileInfo(file.Name).Name,
        Path = file.Name,
        OriginalSize = file.OriginalSize,
        FinalSize = file.FinalSize,
        Status = file.Status,
        ProcessingEnded = file.ProcessingEnded,
        DateCreated = file.DateCreated,
        MimeType = file.Additional?.MimeType ?? string.Empty
    };
}
