using PelreZo.Common;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Service for handling tokens
/// </summary>
public class TokenService
{
    private readonly ILogger Logger;
    private ServerSideEventService sseService;

    /// <summary>
    /// Constructs the token service
    /// </summary>
    /// <param name="logger">the system logger</param>
    /// <param name="sseService">the server side event service</param>
    public TokenService(ILogger logger, ServerSideEventService sseService)
    {
        this.Logger = logger;
        this.sseService = sseService;
        var fileDropUserService = ServiceLoader.Load<FileDropUserService>();
        // Subscribed for the service's lifetime and never unsubscribed, so this instance stays
        // reachable from the user service.
        fileDropUserService.OnTokensUpdated += ServiceOnOnTokensUpdated;
    }
    
    private void ServiceOnOnTokensUpdated(Guid fileDropUserUid, int totalTokens)
    {
        // Not awaited: the event handler is synchronous, so the push runs in the background and
        // its failures are only logged inside SendUpdate.
        sseService.TokensUpdated(fileDropUserUid, totalTokens);
    }
}
