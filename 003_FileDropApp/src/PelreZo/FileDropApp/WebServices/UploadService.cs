/*
 * Registers a POST endpoint that takes a multipart upload for a file-drop flow. It checks the
 * upload against that flow's size, extension and custom-field rules, charges the user tokens, and
 * passes the stored file to the file-drop file service. Upload reads the main file and the field
 * values, and ValidateFields type-checks those values and adds up any option tokens. The main file
 * is written to disk before the text fields are parsed, so every rejection after that point calls
 * CleanUp to delete it. The user gets toast messages through sseService for size, type, success
 * and error outcomes.
 */
using System.Text.Json;
using PelreZo.Common;
using PelreZo.Helpers;
using PelreZo.Plugin;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;
using PelreZo.ServerShared.Services;
using PelreZo.Shared.Models;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Service for accepting file uploads from the FileDrop app
/// </summary>
public class UploadService
{
    private readonly ILogger Logger;

    private ServerSideEventService sseService;

    /// <summary>
    /// Constructs a new instance of the upload service
    /// </summary>
    /// <param name="app">The web application</param>
    /// <param name="logger">the logger</param>
    /// <param name="sseService">the server side event service</param>
    public UploadService(WebApplication app, ILogger logger, ServerSideEventService sseService)
    {
        Logger = logger;
        this.sseService = sseService;
        // The Guid route segment binds to fileDropFlowUid. The antiforgery service and HttpContext
        // are supplied by endpoint parameter binding.
        app.MapPost("/service/upload/{fileDropFlowUid}", Upload);
    }

    async Task<IResult> Upload(IAntiforgery antiforgery, HttpContext context, [FromRoute] Guid fileDropFlowUid)
    {
        // This runs outside the try block, so a failed antiforgery check throws out of the handler
        // and is not turned into a Problem response here.
        await antiforgery.ValidateRequestAsync(context);

        FileDropUser? user = await context.GetUser();
        if(user == null)
        {
            Logger.WLog("User was null, unauthorized");
            return Results.Unauthorized();
        }
        // The path starts empty so that the catch block's CleanUp does nothing when a failure
        // happens before the file is saved, because File.Exists returns false for an empty path.
        string filePath = string.Empty;
        try
        {
            var flow = await ServiceLoader.Load<FlowService>().GetByUidAsync(fileDropFlowUid);
            if (flow == null || flow.Type != FlowType.FileDrop || flow.FileDropOptions == null)
                return Results.BadRequest("Invalid flow.");

            var userService = ServiceLoader.Load<FileDropUserService>();

            // The main upload is the first form file whose name lacks the image-field prefix.
            // Image-field files are handled separately below.
            var file = context.Request.Form.Files.FirstOrDefault(x => !x.Name.StartsWith("image:field_"));
            if (file == null)
                return Results.BadRequest("No file uploaded.");
            if (file.Length > flow.FileDropOptions.MaxFileSize)
            {
                // The limit is shown by dividing by 1000 twice, so a limit of 5000000 reads as 5
                // MB.
                string sizeError = $"File size exceeds the maximum allowed size of {flow.FileDropOptions.MaxFileSize / 1000 / 1000} MB.";
                await sseService.SendToast(user.Uid, ServerSideEventService.ToastType.Warning, sizeError);
                return Results.BadRequest(sizeError);
            }
            string originalFileName = file.FileName;
            // The extension keeps its dot and is lowercased, so "Photo.JPG" gives ".jpg". A name
            // with no extension gives an empty string, which matches no allowed entry.
            string extension = Path.GetExtension(file.FileName).ToLower();
            
            // Support both with and without leading full stop
            List<string> dropAllowed = flow.FileDropOptions.Extensions.Select(x => (x.StartsWith('.') ? x : "." + x).ToLower())
                .ToList();
            // Configured entries such as "jpg" and ".PNG" are normalised to ".jpg" and ".png"
            // before this comparison.
            if (dropAllowed.Contains(extension) == false)
            {
                string typeError =
                    "Invalid file type. Allowed extensions are: " + string.Join(", ", flow.FileDropOptions.Extensions) +
                    ".";
                await sseService.SendToast(user.Uid, ServerSideEventService.ToastType.Warning, typeError);
                return Results.BadRequest(typeError);
            }

            // When the flow has no fields, this list is empty, so any submitted field is rejected.
            var fields = flow.Fields?.Select(x => x.Variable)?.ToList() ?? new();
            var values = new Dictionary<string, object?>();
            foreach(var f in context.Request.Form.Files.Where(x => x.Name.StartsWith("image:field_")))
            {
                // 12 is the length of "image:field_", so a part named "image:field_logo" gives
                // "logo".
                string field = f.Name[12..];
                if (fields.Contains(field) == false)
                {
                    return Results.Unauthorized();
                }
                // The limit is 512000 bytes, and it is checked before anything is written to disk.
                if (f.Length > 512 * 1000) // 512kb
                {
                    return Results.BadRequest(field + " is too large.");
                }
                using var stream = new MemoryStream();
                await f.CopyToAsync(stream);
                string contentType = f.ContentType;
                string base64 = Convert.ToBase64String(stream.ToArray());
                // The image is stored as a data URI built from the part's own content type.
                // ValidateFields later accepts it only if that type starts with "image/".
                values[field] = $"data:{contentType};base64,{base64}";
            }

            // uniqueId names the per-upload folder and is passed to AddFile, while the file inside
            // that folder gets a second random Guid name that keeps the extension.
            var uniqueId = Guid.NewGuid();
            string fileDropUserPath = Path.Combine(DirectoryHelper.ManualLibrary, "file-drop-users", user.Uid.ToString(), "unprocessed", uniqueId.ToString());
            
            filePath = Path.Combine(fileDropUserPath, $"{Guid.NewGuid()}{extension}");

            if (Directory.Exists(fileDropUserPath) == false)
            {
                Directory.CreateDirectory(fileDropUserPath);
            }
            
            // The using block closes the stream before validation, so CleanUp can delete the file
            // later.
            using (var destinationStream = new FileStream(filePath, FileMode.Create))
            {
                await file.CopyToAsync(destinationStream);
            }

            foreach (var key in context.Request.Form.Keys)
            {
                if (key.StartsWith("field_"))
                {
                    // 6 is the length of "field_", so the key "field_size" gives "size".
                    string fieldName = key[6..];
                    if(fields.Contains(fieldName) == false)
                    {
                        Logger.WLog($"Field '{fieldName}' not allowed, unauthorized");
                        CleanUp(filePath);
                        return Results.Unauthorized();
                    }
                    string value = context.Request.Form[key].ToString();
                    // A prefix sets the type: "int:42" becomes 42 and "bool:true" becomes true. A
                    // malformed value makes Parse throw, and the catch below deletes the file and
                    // returns a Problem response.
                    if (value.StartsWith("int:"))
                        values[fieldName] = int.Parse(value[4..]);
                    else if (value.StartsWith("bool:"))
                        values[fieldName] = bool.Parse(value[5..]);
                    else
                        values[fieldName] = value;
                }
            }

            // The flow's base token cost is added to the extra tokens from the chosen select
            // options.
            int tokens = flow.FileDropOptions.Tokens;


            var result = ValidateFields(flow, values);
            if (result.Failed(out string error))
            {
                CleanUp(filePath);
                return Results.BadRequest(error);
            }
            // For example, a base of 2 plus a selected option costing 3 charges 5 tokens.
            tokens += result;

            if (tokens > 0)
            {
                // Tokens are taken only when the total is positive. The balance returned in
                // takeResult is then pushed to the client.
                var takeResult = await userService.TakeTokens(user.Uid, tokens);
                if (takeResult.Failed(out error))
                {
                    CleanUp(filePath);
                    return Results.BadRequest(error);
                }

                await sseService.TokensUpdated(user.Uid, takeResult.Value);
            }

            var fds = ServiceLoader.Load<FileDropFileService>();

            // The total token count is recorded with the file, along with a reference to the flow
            // and the validated field values.
            var libFileResult = await fds.AddFile(user.Uid, uniqueId, originalFileName, filePath, flow.Uid,
                new ObjectReference
                {
                    Uid = flow.Uid,
                    Name = flow.Name,
                    Type = typeof(Flow).FullName
                }, values, tokens); 
            if (libFileResult.Failed(out error))
            {
                CleanUp(filePath);
                await sseService.SendToast(user.Uid, ServerSideEventService.ToastType.Error, "Failed accepting file.");
                return Results.BadRequest(error);
            }


            await sseService.SendToast(user.Uid, ServerSideEventService.ToastType.Success, "File uploaded for processing.");
            return Results.Ok();
        }
        catch (Exception ex)
        {
            // user cannot be null here because it was checked before the try block.
            CleanUp(filePath);
            await sseService.SendToast(user.Uid, ServerSideEventService.ToastType.Error, "Error uploading file.");
            return Results.Problem($"An error occurred while uploading: {ex.Message}");
        }
    }

    /// <summary>
    /// Any deletion error is swallowed so that cleanup never replaces the response already being
    /// returned. Only the file is removed, not its per-upload folder.
    /// </summary>
    void CleanUp(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The first pass rejects the request if any field defined on the flow has no value. The second
    /// pass finds each supplied value's field, checks and converts the value in place by field
    /// type, and sums the positive token costs of chosen options. It returns that sum as the
    /// result.
    /// </summary>
    private Result<int> ValidateFields(Flow flow, Dictionary<string, object?> variables)
    {
        // check all the required field have been supplied
        int tokens = 0;
        foreach (var field in flow.Fields ?? new())
        {
            if(variables.ContainsKey(field.Variable) == false)
                return Result<int>.Fail("Missing field: " + field.Name);
        }

        foreach(string variable in variables.Keys)
        {
            var field = flow.Fields?.FirstOrDefault(x => x.Variable == variable);
            if (field == null)
                return ErrorField(variable);

            var value = variables[field.Variable];

            switch (field.Type)
            {
                case CustomFieldType.Bool:
                    // A value counts as true only if its text, lowercased, is "true". For example,
                    // a bool true gives "True" and passes, while "yes" becomes false.
                    variables[field.Variable] = value?.ToString()?.ToLowerInvariant() == "true";
                    break;
                case CustomFieldType.Int:
                case CustomFieldType.Slider:
                    // Ints and sliders are re-parsed from text. Minimum and Maximum in field.Data
                    // apply only when they parse as ints, so with Minimum 1 and Maximum 10 a value
                    // of 11 is rejected.
                    if (int.TryParse(value?.ToString() ?? string.Empty, out int intValue) == false)
                        return ErrorField(variable);
                    if (field.Data.TryGetValue("Maximum", out var max) &&
                        int.TryParse(max.ToString(), out int maximum) &&
                        intValue > maximum)
                        return ErrorField(variable);
                    if (field.Data.TryGetValue("Minimum", out var min) &&
                        int.TryParse(min.ToString(), out int minimum) &&
                        intValue < minimum)
                        return ErrorField(variable);
                    variables[field.Variable] = intValue;
                    break;
                case CustomFieldType.MultipleSelect:
                case CustomFieldType.Select:
                    // Options may arrive as a raw JsonElement. In that case they are deserialized
                    // into a list, and a deserialization failure is reported as an invalid field.
                    var optionsObj = field.Data.GetValueOrDefault("Options");
                    if (optionsObj is JsonElement je)
                    {
                        try
                        {
                            optionsObj = JsonSerializer.Deserialize<List<CustomFieldOption>>(je);
                        }
                        catch(Exception) {
                            return ErrorField(variable);
                        }
                    }
                    if(optionsObj is List<CustomFieldOption> options == false)
                        return ErrorField(variable);
                    
                    // The whole submitted text must equal one option's Value. This applies to
                    // MultipleSelect fields too, and the first match wins.
                    var option = options.FirstOrDefault(x => x.Value == value.ToString());
                    if(option == null)
                        return ErrorField(variable);

                    if (option.Tokens > 0)
                        tokens += option.Tokens;
                    variables[field.Variable] = option.Value;
                    break;
                case CustomFieldType.Image:
                    // The value must be a data URI beginning "data:image/", such as one built from
                    // an image/png part.
                    if (value?.ToString()?.StartsWith("data:image/") != true)
                        return ErrorField(variable);
                    variables[field.Variable] = value.ToString();
                    break;
            }
        }
        return tokens;
    }

    /// <summary>
    /// Names that start with a 36-character Guid show only the text after the Guid and one
    /// separator character. For example, a Guid followed by "-width" reports "Invalid field:
    /// width".
    /// </summary>
    internal static Result<int> ErrorField(string fieldName)
    {
        if(fieldName.Length > 36 && Guid.TryParse(fieldName[..36], out _))
        {
            return Result<int>.Fail("Invalid field: " + fieldName[37..]);
        }
        return Result<int>.Fail("Invalid field: " + fieldName);
    }
}
