/*
 * Serves the pages of FileDrop flows and keeps them current. GET /flow/{flowUid} renders the flow
 * template for the signed-in user, with the upload form built from the flow's fields, the queue of
 * unfinished files and the list of processed ones. POST /file/delete/{fileUid} checks the
 * antiforgery token before deleting. The constructor subscribes to file-added and file-updated
 * events, and Push re-reads the owner's files for that flow and sends the new HTML through the
 * server-sent event service.
 */
using System.Net;
using System.Text.Json;
using Humanizer;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;
using PelreZo.Shared.Models;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Serves a FileDrop flow's page: its upload form, the user's queue and processed files, and
/// pushes changes to them to the file's owner
/// </summary>
public class FileDropFlowService : ViewService
{
    private readonly ILogger Logger;
    private readonly ServerSideEventService sseService;

    public FileDropFlowService(WebApplication app, ILogger logger, ServerSideEventService sseService)
    {
        Logger = logger;
        this.sseService = sseService;
        app.MapGet("/flow/{flowUid}", Flow);
        app.MapPost("/file/delete/{fileUid}", Delete);
        // The task is discarded, so Push catches and logs its own exceptions; every added file
        // triggers a push.
        ServiceLoader.Load<FileDropFileService>().OnFileAdded += file => _ = Push(file);
        ServiceLoader.Load<LibraryFileService>().OnUpdated += file =>
        {
            // Updates with any other status push nothing from here.
            if (file.Status == FileStatus.Processed)
                _ = Push(file);
        };
    }

    private async Task<IResult> Flow(IAntiforgery antiforgery, HttpContext context, [FromRoute] Guid flowUid)
    {
        var user = await context.GetUser();
        if (user == null)
            return Results.Redirect("/login");
        var flow = await ServiceLoader.Load<FlowService>().GetByUidAsync(flowUid);
        // A missing flow has a null Type, which is not FileDrop, so it also gets 404; the options
        // check lets the render below use them without null checks.
        if (flow?.Type != FlowType.FileDrop || flow.FileDropOptions == null)
            return Results.NotFound();

        var files = await ServiceLoader.Load<FileDropFileService>().GetFiles(user.Uid, flowUid);
        // Extensions gain a leading dot where missing, so "mp4" and ".mkv" show as ".mp4, .mkv";
        // the queue takes every file not yet Processed.
        var content = Render("flow", new
        {
            FlowUid = flow.Uid,
            FlowName = flow.Name,
            user.Tokens,
            Cost = flow.FileDropOptions.Tokens,
            Extensions = string.Join(", ", flow.FileDropOptions.Extensions.Select(x => x.StartsWith('.') ? x : "." + x)),
            MaxSize = flow.FileDropOptions.MaxFileSize.Bytes().Humanize(),
            Fields = string.Concat((flow.Fields ?? new()).Select(FieldHtml)),
            Queue = QueueHtml(files),
            Processed = string.Concat(files.Where(x => x.Status == FileStatus.Processed).Select(ProcessedHtml)),
            Css = await GetCss(ServiceLoader.Load<FileDropSettingsService>().Get()),
            Token = antiforgery.GetAndStoreTokens(context).RequestToken
        });
        return Results.Content(content, "text/html");
    }

    private async Task<IResult> Delete(IAntiforgery antiforgery, HttpContext context, [FromRoute] Guid fileUid)
    {
        // This throws on a missing or bad token, so the user lookup and the delete never run then.
        await antiforgery.ValidateRequestAsync(context);
        var user = await context.GetUser();
        if (user == null)
            return Results.Unauthorized();
        // A false result becomes a 400 response.
        if (await ServiceLoader.Load<FileDropFileService>().DeleteFile(fileUid, user.Uid) == false)
            return Results.BadRequest("Failed to delete the file.");
        return Results.Text("File deleted.");
    }

    /// <summary>
    /// Builds the input of a flow field, named as UploadService reads it
    /// </summary>
    private static string FieldHtml(FlowField field)
    {
        // The "field_" prefix and the variable are HTML-encoded together; image inputs put
        // "image:" before that name.
        string name = WebUtility.HtmlEncode("field_" + field.Variable);
        // Adds min and max only for the keys Data holds, so {Minimum: 1, Maximum: 10} gives `
        // min="1" max="10"`.
        string bounds = string.Concat(new[] { ("min", "Minimum"), ("max", "Maximum") }
            .Where(x => field.Data.ContainsKey(x.Item2))
            .Select(x => $" {x.Item1}=\"{WebUtility.HtmlEncode(field.Data[x.Item2]?.ToString())}\""));
        // Select, MultipleSelect and any other type fall to the option list, and an option costing
        // tokens shows, say, "(+2 tokens)".
        string input = field.Type switch
        {
            CustomFieldType.Bool => $"<select name=\"{name}\"><option>false</option><option>true</option></select>",
            CustomFieldType.Int => $"<input type=\"number\" name=\"{name}\"{bounds} required>",
            CustomFieldType.Slider => $"<input type=\"range\" name=\"{name}\"{bounds}>",
            CustomFieldType.Image => $"<input type=\"file\" name=\"image:{name}\" accept=\"image/*\" required>",
            _ => $"<select name=\"{name}\">{string.Concat(GetOptions(field).Select(x =>
                $"<option value=\"{WebUtility.HtmlEncode(x.Value)}\">{WebUtility.HtmlEncode(x.Value)}{(x.Tokens > 0 ? $" (+{x.Tokens} tokens)" : "")}</option>"))}</select>"
        };
        return $"<label>{WebUtility.HtmlEncode(field.Name)} {input}</label>";
    }

    /// <summary>
    /// Options deserialized into an object dictionary by System.Text.Json arrive as a JsonElement,
    /// while ones set in code arrive as a list; anything else gives no options.
    /// </summary>
    private static List<CustomFieldOption> GetOptions(FlowField field) => field.Data.GetValueOrDefault("Options") switch
    {
        JsonElement json => json.Deserialize<List<CustomFieldOption>>() ?? new(),
        List<CustomFieldOption> options => options,
        _ => new()
    };

    private static string QueueHtml(List<FileDropFile> files)
        => string.Concat(files.Where(x => x.Status != FileStatus.Processed).Select(x => Render("queued-file", new
        {
            x.Name,
            x.Status,
            Size = x.OriginalSize.Bytes().Humanize()
        })));

    private static string ProcessedHtml(FileDropFile file) => Render("processed-file", new
    {
        file.Uid,
        file.Name,
        Size = file.FinalSize.Bytes().Humanize(),
        Ended = file.ProcessingEnded?.Humanize() ?? string.Empty
    });

    /// <summary>
    /// Sends the owner of a file its queue for the file's flow and, once the file is processed,
    /// its row in the processed list
    /// </summary>
    private async Task Push(LibraryFile file)
    {
        try
        {
            // Files without both a user and a flow UID are skipped, since there is no page to
            // update.
            if (file.Additional?.FileDropUserUid is not Guid userUid || file.Additional.FileDropFlowUid is not Guid flowUid)
                return;
            var files = await ServiceLoader.Load<FileDropFileService>().GetFiles(userUid, flowUid);
            // The row is sent only if the file is still in the freshly read list.
            if (file.Status == FileStatus.Processed && files.FirstOrDefault(x => x.Uid == file.Uid) is { } processed)
                await sseService.AppendCompletedFile(userUid, flowUid, ProcessedHtml(processed));
            // Sends the whole queue, so the page replaces it rather than patching single rows.
            await sseService.UpdateQueue(userUid, flowUid, QueueHtml(files));
        }
        catch (Exception ex)
        {
            // Logging here keeps a failed discarded task from passing unnoticed.
            Logger.ELog("Failed pushing the queue: " + ex.Message);
        }
    }
}
