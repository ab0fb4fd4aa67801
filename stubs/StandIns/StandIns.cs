// Stand-in for the outside servers this project talks to, loopback only:
//  - an Emby server's API as EmbyClient calls it, serving the users and items of a JSON data file;
//  - an OAuth sign-in provider for FileDrop's custom provider settings: an authorize page where
//    the user types an e-mail and a name, a token endpoint and a userinfo endpoint.
// Run: dotnet run --project stubs/StandIns -- --port 9100 --data standins.json
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace StandIns;

public class StandInData
{
    public EmbyData Emby { get; set; } = new();
    public OAuthClient OAuth { get; set; } = new();
}

public class EmbyData
{
    public string ServerId { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public List<EmbyUser> Users { get; set; } = new();
    public List<EmbyItem> Items { get; set; } = new();
}

public record EmbyUser(string Id, string Name);

public record EmbyItem(string Id, string Name, string Path, string Type);

public record OAuthClient(string ClientId = "", string ClientSecret = "");

public static class StandInServer
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the stand-in server from --port and --data
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        string Arg(string name) => args.SkipWhile(x => x != name).Skip(1).FirstOrDefault()
                                   ?? throw new ArgumentException($"{name} is required");
        var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(Arg("--data")))!;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(x => x.Listen(IPAddress.Loopback, int.Parse(Arg("--port"))));
        var app = builder.Build();
        MapEmby(app, data.Emby);
        MapOAuth(app, data.OAuth);
        return app;
    }

    // the Emby API's names are PascalCase
    private static readonly JsonSerializerOptions PascalCase = new();

    private static void MapEmby(WebApplication app, EmbyData emby)
    {
        var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-Emby-Token"] == emby.AccessToken ? await next(context) : Results.Unauthorized());
        api.MapGet("/System/Info", () => Results.Json(new { Id = emby.ServerId }, PascalCase));
        api.MapGet("/Users", (string? name) => Results.Json(emby.Users.Where(x => name == null || x.Name == name), PascalCase));
        api.MapGet("/Users/{userId}/Items", (string userId, string? path, string? searchTerm, string? includeItemTypes) =>
        {
            if (emby.Users.Any(x => x.Id == userId) == false)
                return Results.NotFound();
            var items = emby.Items
                .Where(x => path == null || x.Path == path)
                .Where(x => searchTerm == null || x.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                .Where(x => includeItemTypes == null || includeItemTypes.Split(',').Contains(x.Type))
                .ToList();
            return Results.Json(new { Items = items, TotalRecordCount = items.Count }, PascalCase);
        });
    }

    private static void MapOAuth(WebApplication app, OAuthClient client)
    {
        var codes = new ConcurrentDictionary<string, (string Email, string Name)>();
        var tokens = new ConcurrentDictionary<string, (string Email, string Name)>();
        string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        app.MapGet("/authorize", (HttpContext context) =>
        {
            var query = context.Request.Query;
            if (query["client_id"] != client.ClientId)
                return Results.BadRequest("Unknown client.");
            string Hidden(string name) => $"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(query[name])}\">";
            return Results.Content($"""
                <!DOCTYPE html><html><head><title>Sign in</title></head><body>
                <h1>Sign-in provider stand-in</h1>
                <form method="post" action="/authorize">
                {Hidden("redirect_uri")}{Hidden("state")}
                <label>E-mail <input type="email" name="email" required></label>
                <label>Name <input name="name" required></label>
                <button>Sign in</button>
                </form></body></html>
                """, "text/html");
        });
        app.MapPost("/authorize", (HttpContext context) =>
        {
            var form = context.Request.Form;
            string code = NewSecret();
            codes[code] = (form["email"].ToString(), form["name"].ToString());
            // OAuth providers accept only redirect URIs registered for the client. This stub
            // redirects to whatever redirect_uri the form posts.
            return Results.Redirect($"{form["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(form["state"].ToString())}");
        });
        app.MapPost("/oauth/token", (HttpContext context) =>
        {
            var form = context.Request.Form;
            // This stub checks the client id and secret but not grant_type or redirect_uri. The
            // OAuth 2.0 authorization code flow has the token endpoint verify both.
            if (form["client_id"] != client.ClientId || form["client_secret"] != client.ClientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            if (codes.TryRemove(form["code"].ToString(), out var user) == false)
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            string token = NewSecret();
            tokens[token] = user;
            // expires_in reports 3600 seconds, but this stub keeps each token in the dictionary
            // and accepts it at /userinfo for as long as the process runs.
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });
        app.MapGet("/userinfo", (HttpContext context) =>
        {
            string token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (tokens.TryGetValue(token, out var user) == false)
                return Results.Unauthorized();
            // the subject is the e-mail lower-cased, so one e-mail is always the same user
            return Results.Json(new { sub = user.Email.ToLowerInvariant(), name = user.Name, email = user.Email });
        });
    }
}
