using PelreZo.Shared.Models;
using PelreZo.ServerShared.Services;
using PelreZo.Managers;
using PelreZo.ServerShared.Models;

namespace PelreZo.Services.FileDropServices;

/// <summary>
/// Service for FileDrop settings
/// </summary>
public class FileDropSettingsService
{
    /// <summary>
    /// Static so the manager is shared by every instance; Get and Save use it without a null check,
    /// so Initialize must have completed first.
    /// </summary>
    private static FileDropSettingsManager _manager = null;

    /// <summary>
    /// Gets the FileDrop settings
    /// </summary>
    /// <returns>the FileDrop settings</returns>
    public FileDropSettings Get() => _manager.Get();

    /// <summary>
    /// Saves FileDrop settings
    /// </summary>
    /// <param name="model">the settings to save</param>
    /// <param name="auditDetails">The audit details</param>
    /// <returns>an awaited task</returns>
    public async Task Save(FileDropSettings model, AuditDetails auditDetails)
    {
        // When no settings exist yet, the model keeps its own creation date; otherwise the stored
        // creation date is preserved over whatever the caller sent.
        var existing = Get() ?? model;
        model.DateCreated = existing.DateCreated;
        await _manager.Update(model, auditDetails);
    }

    /// <summary>
    /// initialize the file services
    /// </summary>
    public async Task Initialize()
    {
        // Runs the manager setup only once; calls after the first return straight away.
        if (_manager != null)
            return;
        await FileDropSettingsManager.Initialize();
        _manager = new FileDropSettingsManager();
    }
}
