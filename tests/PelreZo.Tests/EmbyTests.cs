/*
 * Runs the Emby client against a local HTTP server started from StandInServer with standins.json,
 * and checks the path mapping of EmbySettings. StandInFixture picks a free loopback port, starts
 * the server before a class's tests and stops it after them. EmbyClientTests gets that fixture
 * through its constructor and builds a new client per test from its Url, so every lookup in the
 * class goes to one running server. EmbySettingsTests needs no server: it builds settings from
 * server/local prefix pairs and compares Map's output strings.
 */
using PelreZo.Common;
using PelreZo.Integrations.Emby;
using StandIns;
using Xunit;

namespace PelreZo.Tests;

/// <summary>
/// Starts the stand-in Emby server on a free loopback port with the data file in stubs/
/// </summary>
public class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Empty until InitializeAsync has run; the tests read it only after xUnit has initialized the
    /// fixture.
    /// </summary>
    public string Url { get; private set; } = string.Empty;
    private Microsoft.AspNetCore.Builder.WebApplication? app;

    public async Task InitializeAsync()
    {
        // The same port goes into Url and into the server's --port argument, so the client and the
        // server agree on it.
        int port = TestEnvironment.FreePort();
        Url = $"http://127.0.0.1:{port}";
        // standins.json is read from the test output folder that AppContext.BaseDirectory points
        // to, so it has to be copied there with the build.
        app = StandInServer.Create(["--port", port.ToString(), "--data", Path.Combine(AppContext.BaseDirectory, "standins.json")]);
        await app.StartAsync();
    }

    /// <summary>
    /// The null-forgiving app relies on InitializeAsync having run first.
    /// </summary>
    public async Task DisposeAsync() => await app!.StopAsync();
}

public class EmbyClientTests(StandInFixture server) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// Appears in every expected playback URL, so the tests compare it verbatim with the id the
    /// server's data gives.
    /// </summary>
    private const string ServerId = "b1f6c0de4f5a4c1e9d2f000000000001";

    /// <summary>
    /// The defaults give a client that finds the items; the unknown-user test overrides one
    /// argument at a time.
    /// </summary>
    private EmbyClient Client(string token = "standin-emby-token", string user = "viewer")
        => new(server.Url, token, user, new Logger());

    [Fact]
    public async Task Finds_an_item_by_path_title_and_TMDb_id()
    {
        // All three lookups have to land on the same item 101, as a link into the Emby web
        // client's item page.
        string expected = $"{server.Url}/web/index.html#!/item?id=101&serverId={ServerId}";
        var client = Client();
        Assert.Equal(expected, await client.GetPlaybackUrlForFileAsync("/media/movies/The Matrix (1999)/The Matrix.mkv"));
        // The mixed-case query still matches, so title matching ignores case.
        Assert.Equal(expected, await client.GetPlaybackUrlForMovieTitleAsync("the MATRIX"));
        Assert.Equal(expected, await client.GetPlaybackUrlForTmdbIdAsync(603));
    }

    [Fact]
    public async Task Gives_null_when_nothing_matches()
    {
        var client = Client();
        Assert.Null(await client.GetPlaybackUrlForFileAsync("/media/movies/missing.mkv"));
        // an episode is not a movie
        Assert.Null(await client.GetPlaybackUrlForMovieTitleAsync("Pilot"));
        // No item in the data is expected to carry TMDb id 999.
        Assert.Null(await client.GetPlaybackUrlForTmdbIdAsync(999));
    }

    [Fact]
    public async Task Gives_null_for_an_unknown_user_or_a_wrong_token()
    {
        // An unknown user and a wrong token both give null rather than throwing, so callers see
        // them as they see a missed match.
        Assert.Null(await Client(user: "nobody").GetPlaybackUrlForMovieTitleAsync("Matrix"));
        Assert.Null(await Client(token: "wrong").GetPlaybackUrlForMovieTitleAsync("Matrix"));
    }
}

public class EmbySettingsTests
{
    /// <summary>
    /// Each pair becomes one Mapping entry, with the server prefix as key and the local prefix as
    /// value.
    /// </summary>
    private static EmbySettings Settings(params (string Server, string Local)[] mapping)
        => new() { Mapping = mapping.Select(x => new KeyValuePair<string, string>(x.Server, x.Local)).ToList() };

    /// <summary>
    /// Traced: \mnt\media\tv\pilot.mkv has its backslashes turned into slashes, matches /mnt/media
    /// and becomes /media/tv/pilot.mkv; /other/movie.mkv matches no prefix and comes back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("/MNT/Media/movie.mkv", "/media/movie.mkv")]
    [InlineData(@"\mnt\media\tv\pilot.mkv", "/media/tv/pilot.mkv")]
    [InlineData("/other/movie.mkv", "/other/movie.mkv")]
    public void Map_replaces_a_prefix_case_insensitively_with_normalised_slashes(string path, string expected)
        => Assert.Equal(expected, Settings(("/mnt/media", "/media")).Map(path));

    [Fact]
    public void Map_leaves_a_path_without_mapping_and_gives_empty_for_empty()
    {
        // With an empty mapping the path comes back exactly as given, backslashes included; a null
        // path gives an empty string instead of an exception.
        Assert.Equal(@"C:\media\movie.mkv", new EmbySettings().Map(@"C:\media\movie.mkv"));
        Assert.Equal(string.Empty, Settings(("/a", "/b")).Map(null!));
    }

    /// <summary>
    /// The mapped result //nas/tv/pilot.mkv is written back with backslashes, in UNC form.
    /// </summary>
    [Fact]
    public void Map_gives_a_path_starting_with_two_slashes_in_UNC_form()
        => Assert.Equal(@"\\nas\tv\pilot.mkv", Settings(("//server/share", "//nas/tv")).Map("//server/share/pilot.mkv"));
}
