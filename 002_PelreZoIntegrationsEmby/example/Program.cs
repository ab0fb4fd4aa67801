// Prints the Emby web-player link of a local file, and of a movie title or TMDb id when given.
// Usage: dotnet run --project 002_PelreZoIntegrationsEmby/example -- SERVER_URL TOKEN USER LOCAL_PATH LOCAL_PREFIX=SERVER_PREFIX [TITLE|TMDB_ID]
using PelreZo.Common;
using PelreZo.Integrations.Emby;

if (args.Length < 5)
{
    Console.WriteLine("Usage: SERVER_URL TOKEN USER LOCAL_PATH LOCAL_PREFIX=SERVER_PREFIX [TITLE|TMDB_ID]");
    return 1;
}
var mapping = args[4].Split('=', 2);
var settings = new EmbySettings
{
    ServerUrl = args[0],
    AccessToken = args[1],
    User = args[2],
    // Map turns the key into the value: a local path into the one the server knows
    Mapping = [new(mapping[0], mapping[1])]
};
var client = new EmbyClient(settings.ServerUrl, settings.AccessToken, settings.User, new Logger());
string serverPath = settings.Map(args[3]);
Console.WriteLine($"{serverPath}: {await client.GetPlaybackUrlForFileAsync(serverPath) ?? "not found"}");
if (args.Length > 5)
{
    string? link = int.TryParse(args[5], out int tmdbId)
        ? await client.GetPlaybackUrlForTmdbIdAsync(tmdbId)
        : await client.GetPlaybackUrlForMovieTitleAsync(args[5]);
    Console.WriteLine($"{args[5]}: {link ?? "not found"}");
}
return 0;
