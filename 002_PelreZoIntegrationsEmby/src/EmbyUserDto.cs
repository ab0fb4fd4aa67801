namespace PelreZo.Integrations.Emby;

/// <summary>
/// DTO for a single Emby user.
/// </summary>
public class EmbyUserDto
{
    /// <summary>
    /// Gets or sets the unique ID of the user.
    /// </summary>
    public string Id { get; set; }
    
    /// <summary>
    /// Gets or sets the username of the user.
    /// </summary>
    public string Name { get; set; }
}
