/*
 * Serves a signed-in user's own processed files and their thumbnails over HTTP GET, with each file
 * found by its library file uid. Both handlers follow the same steps: resolve the user, load the
 * library file record, check that the record's owner matches the user, check that the file exists
 * on disk, then stream it as an attachment. Each failed check returns early with a warning log.
 * GetDownloadName builds the file name the browser saves the download as.
 */
using System.Net.Http.Headers;
using PelreZo.Plugin.Helpers;
using PelreZo.Services;
using PelreZo.Shared.Models;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Service for downloading a logged in user's files and their thumbnails
/// </summary>
public class DownloadService
{
    private readonly ILogger Logger;
    /// <summary>
    /// Constructs the service and registers the download and thumbnail routes
    /// </summary>
    /// <param name="app">the web application the HTTP requests will call</param>
    /// <param name="logger">The logger</param>
    public DownloadService(WebApplication app, ILogger logger)
    {
        Logger = logger;
        app.MapGet("/download/{libraryFileUid}", Download);
        app.MapGet("/thumbnail/{libraryFileUid}", Thumbnail);
    }
    
    private async Task<IResult> Thumbnail(HttpContext context, [FromRoute] Guid libraryFileUid)
    {
        try 
        {
            // With no resolved user the request stops here with 401, before any lookup that could
            // reveal whether the uid exists.
            var user = await context.GetUser();
            if (user == null)
            {
                Logger.WLog("User is not logged in and cannot download a file.'");
                return Results.Unauthorized();
            }

            var service = Services.ServiceLoader.Load<LibraryFileService>();
            var libraryFile = await service.Get(libraryFileUid);
            if (libraryFile == null)
            {
                Logger.WLog($"File '{libraryFileUid}' does not exist in the database.");
                return Results.NotFound();
            }

            // When Additional is null the left side is null, so a record with no owner data is
            // refused like one owned by another user.
            if (libraryFile.Additional?.FileDropUserUid != user.Uid)
            {
                Logger.WLog($"File '{libraryFileUid}' does not belong to user '{user.Uid}'");
                return Results.Unauthorized();
            }

            // Thumbnails are stored as "<uid>.webp" in the library files logging directory, not
            // next to the output file.
            string thumbnailPath =
                Path.Combine(DirectoryHelper.LibraryFilesLoggingDirectory, libraryFileUid + ".webp");
            if (System.IO.File.Exists(thumbnailPath) == false)
            {
                Logger.WLog("Thumbnail not available");
                return Results.NotFound();
            }
            
            // Open the file with FileShare.ReadWrite to allow moving it while streaming
            var stream = Helpers.FileOpenHelper.OpenRead_NoLocks(thumbnailPath);
            string downloadName = GetDownloadName(thumbnailPath, libraryFile.Additional?.ShortName);
            // Private keeps shared proxies from storing the response, and 31536000 seconds is 365
            // days of browser caching.
            context.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
            
            // The open stream is handed to the file result, which writes it into the response
            // body.
            return Results.File(stream, "application/octet-stream", downloadName);
        }
        catch (Exception ex)
        {
            // Every exception, including ones from user lookup or opening the file, becomes a 500
            // with a generic message, and the detail goes only to the log.
            Logger.WLog($"File '{libraryFileUid}' thumbnail error: {ex.Message}");
            return Results.Problem("An error occurred while getting thumbnail.");
        }
    }
    
    private async Task<IResult> Download(HttpContext context, [FromRoute] Guid libraryFileUid)
    {
        try 
        {
            var user = await context.GetUser();
            if (user == null)
            {
                Logger.WLog("User is not logged in and cannot download a file.'");
                return Results.Unauthorized();
            }

            var service = Services.ServiceLoader.Load<LibraryFileService>();
            var libraryFile = await service.Get(libraryFileUid);
            if (libraryFile == null)
            {
                Logger.WLog($"File '{libraryFileUid}' does not exist in the database.");
                return Results.NotFound();
            }

            if (libraryFile.Additional?.FileDropUserUid != user.Uid)
            {
                Logger.WLog($"File '{libraryFileUid}' does not belong to user '{user.Uid}'");
                return Results.Unauthorized();
            }

            // The download is the processed output at OutputPath, not the uploaded original.
            string fileName = libraryFile.OutputPath;
            
            if (System.IO.File.Exists(fileName) == false)
            {
                Logger.WLog($"File '{fileName}' does not exist and cannot be downloaded");
                return Results.NotFound();
            }

            // Open the file with FileShare.ReadWrite to allow moving it while streaming
            var stream = Helpers.FileOpenHelper.OpenRead_NoLocks(fileName);
            string downloadName = GetDownloadName(fileName, libraryFile.Additional?.ShortName);
            context.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
            
            return Results.File(stream, "application/octet-stream", downloadName);
        }
        catch (Exception ex)
        {
            Logger.WLog($"File '{libraryFileUid}' download error: {ex.Message}");
            return Results.Problem("An error occurred while downloading.");
        }
    }

    /// <summary>
    /// The base of the stored short name is joined to the extension of the file actually served, so
    /// a short name "holiday.mkv" with an output ending in ".mp4" gives "holiday" plus the output's
    /// extension.
    /// </summary>
    private string GetDownloadName(string fileName, string originalShortName)
    {
        // With no short name the name on disk is used, so "/out/abc.mp4" downloads as "abc.mp4".
        if(string.IsNullOrEmpty(originalShortName))
            return new FileInfo(fileName).Name;
        
        var shortName = FileHelper.GetShortFileNameWithoutExtension(originalShortName);
        var extension = FileHelper.GetExtension(fileName);
        return shortName + extension;
    }
}
