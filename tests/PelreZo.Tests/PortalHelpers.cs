/*
 * Provides the shared setup and HTTP helpers for the FileDrop tests. PortalFixture first starts a
 * StandInFixture, then saves FileDrop settings that name its Url as the custom sign-in provider on
 * a newly found port, writes Flows.json with one FileDrop flow, and only then starts the program,
 * polling /login until it answers. Browser sends each request by hand, with its own cookie store
 * and the antiforgery token from the last page, and follows redirects itself; SignIn uses it to
 * walk the provider round trip. EventStream reads /sse in the background and lets tests wait for
 * an event by name.
 */
using System.Text.RegularExpressions;
using System.Web;
using PelreZo.Helpers;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;
using PelreZo.ServerShared;
using PelreZo.ServerShared.Models;
using PelreZo.Shared.Models;
using Xunit;

namespace PelreZo.Tests;

/// <summary>
/// Starts the FileDrop program the way its start does, on a free loopback port, with the stand-in
/// web program as its custom sign-in provider and one FileDrop flow
/// </summary>
public class PortalFixture : IAsyncLifetime
{
    /// <summary>
    /// Fixed so tests can build /flow and /service/upload paths and event names from it; it must
    /// stay equal to the Uid written into Flows.json below.
    /// </summary>
    public static readonly Guid FlowUid = Guid.Parse("6f1d8a52-3c1b-4e0a-9a57-0c9a4b1e2f10");
    /// <summary>
    /// This fixture starts and stops it itself, because here it is a field and not a class fixture.
    /// </summary>
    public readonly StandInFixture StandIn = new();
    public string Url { get; private set; } = string.Empty;
    public IFileDropWebServerService? WebService { get; private set; }

    public async Task InitializeAsync()
    {
        await StandIn.InitializeAsync();
        // The settings are saved before Program.Start, so the program reads the port and the
        // provider when it starts.
        var settingsService = ServiceLoader.Load<FileDropSettingsService>();
        await settingsService.Initialize();
        var settings = settingsService.Get();
        settings.CustomPort = TestEnvironment.FreePort();
        settings.CustomProviderName = "StandIn";
        settings.CustomProviderAuthority = StandIn.Url;
        settings.CustomProviderClientId = "filedrop";
        settings.CustomProviderClientSecret = "standin-secret";
        await settingsService.Save(settings, new AuditDetails());
        Url = $"http://127.0.0.1:{settings.CustomPort}";
        // The data folder may not exist yet under the temp base folder, so it is created before
        // Flows.json is written.
        Directory.CreateDirectory(DirectoryHelper.DataDirectory);
        // Worked costs: the flow's base is 2 tokens and Codec hevc adds 3, so an hevc upload costs
        // 5 and an h264 one costs 2; only .txt files of up to 1000 bytes are accepted.
        await File.WriteAllTextAsync(Path.Combine(DirectoryHelper.DataDirectory, "Flows.json"), $$"""
            [ { "Uid": "{{FlowUid}}", "Name": "Convert text", "Type": "FileDrop",
                "FileDropOptions": { "Tokens": 2, "MaxFileSize": 1000, "Extensions": [ "txt" ] },
                "Fields": [
                  { "Variable": "Subtitles", "Name": "Subtitles", "Type": "Bool" },
                  { "Variable": "Codec", "Name": "Codec", "Type": "Select",
                    "Data": { "Options": [ { "Value": "h264", "Tokens": 0 }, { "Value": "hevc", "Tokens": 3 } ] } } ] } ]
            """);

        WebService = await PelreZo.FileDropApp.Program.Start();
        using var http = new HttpClient();
        // Polls up to 100 times at 100 ms and treats any HTTP answer as ready; if none comes after
        // about ten seconds the method returns without an error.
        for (int i = 0; i < 100; i++)
        {
            try { await http.GetAsync(Url + "/login"); return; }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
    }

    public async Task DisposeAsync()
    {
        // Stops the portal before the provider it signs in through.
        WebService?.Stop();
        await StandIn.DisposeAsync();
    }
}

/// <summary>
/// A browser's part: cookies (kept by name, Secure ones too, as a browser does on loopback),
/// redirects and the antiforgery token of the last page
/// </summary>
public class Browser(string baseUrl)
{
    /// <summary>
    /// The handler's own redirects and cookies are turned off, so Send can follow redirects and
    /// keep cookies itself, Secure ones over plain http included.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private readonly Dictionary<string, string> cookies = new();
    /// <summary>
    /// Stays empty until Get has read a page with a csrf meta tag.
    /// </summary>
    private string token = string.Empty;

    public async Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent? content = null, bool follow = true,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var uri = new Uri(new Uri(baseUrl), url);
        while (true)
        {
            var request = new HttpRequestMessage(method, uri) { Content = content };
            // Every request, each redirect hop included, carries all stored cookies and the
            // current token; an empty token still sends the header.
            request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies.Select(x => $"{x.Key}={x.Value}")));
            request.Headers.TryAddWithoutValidation("RequestVerificationToken", token);
            var response = await http.SendAsync(request, completion);
            foreach (var cookie in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
            {
                // Only the name=value part before the first semicolon is kept, and attributes such
                // as Path or Expires are ignored. A Set-Cookie with an empty value removes the
                // cookie, which is how a cleared cookie is seen here.
                var pair = cookie.Split(';')[0].Split('=', 2);
                if (pair[1] == string.Empty)
                    cookies.Remove(pair[0]);
                else
                    cookies[pair[0]] = pair[1];
            }
            if (follow == false || response.Headers.Location == null)
                return response;
            (uri, method, content) = (new Uri(uri, response.Headers.Location), HttpMethod.Get, null);
        }
    }

    /// <summary>
    /// Gets a page, keeping its antiforgery token
    /// </summary>
    public async Task<string> Get(string url)
    {
        string html = await (await Send(HttpMethod.Get, url)).Content.ReadAsStringAsync();
        // A page without the meta tag leaves the previous token in place.
        var csrf = Regex.Match(html, "<meta name=\"csrf\" content=\"([^\"]+)\"");
        if (csrf.Success)
            token = csrf.Groups[1].Value;
        return html;
    }

    public Task<HttpResponseMessage> Post(string url, HttpContent content) => Send(HttpMethod.Post, url, content);

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] values)
        => new(values.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)));

    /// <summary>
    /// Signs in through the sign-in stand-in as a user and gives the page it ends on
    /// </summary>
    public async Task<string> SignIn(FileDropUser user, string standInUrl)
    {
        await Get("/login");
        // follow: false keeps the challenge redirect, so redirect_uri and state can be read from
        // its query and posted back to the provider's /authorize.
        var challenge = await Send(HttpMethod.Post, "/auth/external", Form(("provider", "custom")), follow: false);
        var query = HttpUtility.ParseQueryString(challenge.Headers.Location!.Query);
        Assert.Contains("Sign-in provider stand-in", await Get(challenge.Headers.Location.ToString()));
        // This Send follows redirects, so end.RequestMessage is the last request, the portal page
        // where the round trip lands; Get loads it again to keep its token and return its html.
        var end = await Send(HttpMethod.Post, standInUrl + "/authorize", Form(("redirect_uri", query["redirect_uri"]!),
            ("state", query["state"]!), ("email", user.Name), ("name", user.DisplayName)));
        return await Get(end.RequestMessage!.RequestUri!.PathAndQuery);
    }

    /// <summary>
    /// Opens the page's event stream, once the server has registered it
    /// </summary>
    public async Task<EventStream> OpenEvents(Guid? uid = null)
    {
        // Only the headers are awaited because the body stays open; passing a uid lets a test open
        // two streams as the same tab.
        var response = await Send(HttpMethod.Get, "/sse?uid=" + (uid ?? Guid.NewGuid()), completion: HttpCompletionOption.ResponseHeadersRead);
        var events = new EventStream(await response.Content.ReadAsStreamAsync());
        // Waiting for the first event with no name, such as the keep-alive, shows the server has
        // registered the stream.
        await events.WaitFor(string.Empty);
        return events;
    }
}

/// <summary>
/// Reads server-sent events; the keep-alive comment counts as an event with no name
/// </summary>
public class EventStream
{
    /// <summary>
    /// The background reader writes it and WaitFor reads it, so both lock on it.
    /// </summary>
    private readonly List<(string Name, string Data)> events = new();
    private readonly Stream stream;

    public EventStream(Stream stream)
    {
        this.stream = stream;
        // Reading runs in the background without being awaited and ends when the stream closes.
        _ = Read(new StreamReader(stream));
    }

    public void Close() => stream.Dispose();

    private async Task Read(StreamReader reader)
    {
        // The name is kept across lines and replaced by each event: line, so a data line takes the
        // latest name; for example event: queue-x followed by data: notes.txt is stored as
        // (queue-x, notes.txt).
        string name = string.Empty;
        while (await reader.ReadLineAsync() is string line)
        {
            // A keep-alive is stored with an empty name so that WaitFor(string.Empty) can see it.
            if (line.StartsWith(": keep-alive"))
                lock (events) events.Add((string.Empty, string.Empty));
            else if (line.StartsWith("event: "))
                name = line[7..];
            else if (line.StartsWith("data: "))
                lock (events) events.Add((name, line[6..]));
        }
    }

    /// <summary>
    /// Returns the data of the first event with that name seen so far, not only new ones; events
    /// are never removed, so two calls give the same one. Polls 150 times at 100 ms, about 15
    /// seconds, then throws.
    /// </summary>
    public async Task<string> WaitFor(string name)
    {
        for (int i = 0; i < 150; i++)
        {
            lock (events)
            {
                int index = events.FindIndex(x => x.Name == name);
                if (index >= 0)
                    return events[index].Data;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("No event " + name);
    }
}
