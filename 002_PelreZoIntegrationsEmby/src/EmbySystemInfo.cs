namespace PelreZo.Integrations.Emby;

/// <summary>
/// Represents the response from the Emby System/Info API endpoint.
/// </summary>
public class EmbySystemInfo
{
    /// <summary>
    /// Gets or sets the unique ID of the Emby server.
    /// </summary>
    public string Id { get; set; }
}
