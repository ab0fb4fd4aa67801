/*
 * Builds Emby web-player links for library items found by file path, by movie title, or by a
 * number used as a search term. The constructor sets up one HttpClient that carries the base
 * address, a JSON Accept header, the token header and the timeout for every request. Each public
 * lookup first resolves and caches the user id, then the server id, and returns null if either is
 * still missing. It then queries that user's items, takes the first match and joins the server
 * URL, item id and server id into the link. Failures inside the requests are logged and turned
 * into null.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using PelreZo.Common;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Linq;

namespace PelreZo.Integrations.Emby;

public class EmbyClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private readonly string _serverUrl;
    private readonly string _accessToken;
    private readonly string _username;
    /// <summary>
    /// Stays null after a failed or empty lookup, so the next public call asks the server again;
    /// once set, it is reused for the client's lifetime.
    /// </summary>
    private string? _userId;
    private string? _serverId; // To cache the server's unique ID

    public EmbyClient(string serverUrl, string accessToken, string username, ILogger logger, int timeoutInSeconds = 10)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _accessToken = accessToken;
        _username = username;
        _logger = logger;
        _httpClient = new HttpClient();
        _httpClient.BaseAddress = new Uri(_serverUrl);
        _httpClient.DefaultRequestHeaders.Accept.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The token travels as a header on every request, so no query string in this class carries
        // it.
        _httpClient.DefaultRequestHeaders.Add("X-Emby-Token", accessToken);
        // A request that exceeds this limit ends in a cancellation exception, which the lookup
        // methods catch and log instead of returning a link.
        _httpClient.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);
        _logger.ILog("EmbyClient initialized successfully.");
    }

    /// <summary>
    /// Fetches the unique server ID from the Emby/Jellyfin server.
    /// </summary>
    /// <returns>The server ID as a string, or null if an error occurs.</returns>
    private async Task<string?> GetServerIdAsync()
    {
        // Cached value short-circuits the request; only an empty or null field triggers a fetch.
        if (!string.IsNullOrEmpty(_serverId))
        {
            return _serverId;
        }

        _logger.DLog("Fetching server ID from API...");
        try
        {
            var systemInfoResponse = await _httpClient.GetAsync("/System/Info");
            // A non-success status throws here and lands in the catch below, leaving the cache
            // untouched so a later call retries.
            systemInfoResponse.EnsureSuccessStatusCode();

            var systemInfoContent = await systemInfoResponse.Content.ReadAsStringAsync();
            // Default System.Text.Json matching is case-sensitive, so only a JSON property spelled
            // exactly "Id" fills the value.
            var serverInfo = JsonSerializer.Deserialize<EmbySystemInfo>(systemInfoContent);
            // A missing Id stores null, which keeps the cache empty and makes the next call
            // refetch.
            _serverId = serverInfo?.Id;
            _logger.ILog("Successfully retrieved server ID: " + _serverId);
            return _serverId;
        }
        catch (Exception ex)
        {
            _logger.ELog("Failed to retrieve server ID: " + ex.Message);
            return null;
        }
    }

    private async Task<string?> GetUserIdAsync()
    {
        if (!string.IsNullOrEmpty(_userId))
        {
            return _userId;
        }

        _logger.DLog("Fetching user ID for username: " + _username);
        try
        {
            // UrlEncode turns spaces into "+", e.g. "John Doe" is sent as "Name=John+Doe".
            string usersUrl = $"/Users?Name={HttpUtility.UrlEncode(_username)}";
            var usersResponse = await _httpClient.GetAsync(usersUrl);
            usersResponse.EnsureSuccessStatusCode();

            var usersContent = await usersResponse.Content.ReadAsStringAsync();
            var users = JsonSerializer.Deserialize<List<EmbyUserDto>>(usersContent);

            // Only the first returned user is used; an empty list or a user without an Id leaves
            // the field null and logs the warning below.
            _userId = users?.FirstOrDefault()?.Id;
            if (string.IsNullOrEmpty(_userId))
            {
                _logger.WLog($"User '{_username}' not found on the server.");
            }
            else
            {
                _logger.ILog("Successfully retrieved user ID: " + _userId);
            }

            return _userId;
        }
        catch (Exception ex)
        {
            _logger.ELog($"Failed to retrieve user ID for '{_username}': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Searches for a media file by its path and returns a playback URL.
    /// </summary>
    /// <param name="filePath">The full path to the video file.</param>
    /// <returns>A unique URL to a web player, or null if the file is not found.</returns>
    public async Task<string?> GetPlaybackUrlForFileAsync(string filePath)
    {
        _logger.DLog("Attempting to find playback URL for file: " + filePath);

        // The user id is resolved before the server id, so a missing user stops the call without
        // contacting /System/Info.
        if (string.IsNullOrEmpty(_userId))
        {
            await GetUserIdAsync();
        }

        // The helper's return value is ignored; the field is re-read because the helper writes its
        // result there.
        if (string.IsNullOrEmpty(_userId))
        {
            _logger.ELog("Cannot proceed without a valid User ID.");
            return null;
        }

        if (string.IsNullOrEmpty(_serverId))
        {
            await GetServerIdAsync();
        }

        if (string.IsNullOrEmpty(_serverId))
        {
            _logger.ELog("Cannot proceed without a Server ID.");
            return null;
        }

        // The path is sent exactly as given, with "/" encoded as well, e.g. "/media/a b.mkv"
        // becomes "%2fmedia%2fa+b.mkv", so it has to match the path as the server stores it.
        string encodedPath = HttpUtility.UrlEncode(filePath);
        string searchUrl = $"/Users/{_userId}/Items?Recursive=true&Path={encodedPath}";

        try
        {
            var searchResponse = await _httpClient.GetAsync(searchUrl);
            _logger.DLog($"Received response status code: {searchResponse.StatusCode}");
            // A non-success status does not throw here; the body is read only so it can be logged
            // with the status.
            if (searchResponse.IsSuccessStatusCode)
            {
                var searchContent = await searchResponse.Content.ReadAsStringAsync();

                // Check if Emby returned any items
                var items = JsonSerializer.Deserialize<EmbyItemsResponse>(searchContent);
                // Only the first item is used; any further matches are ignored.
                if (items?.Items != null && items.Items.Count > 0)
                {
                    string itemId = items.Items[0].Id;
                    string playbackUrl = $"{_serverUrl}/web/index.html#!/item?id={itemId}&serverId={_serverId}";
                    _logger.ILog($"Found item with ID '{itemId}'. Playback URL: {playbackUrl}");
                    return playbackUrl;
                }
                else
                {
                    _logger.WLog($"File path '{filePath}' not found in the Emby library.");
                }
            }
            else
            {
                var errorContent = await searchResponse.Content.ReadAsStringAsync();
                _logger.WLog($"Emby API request failed with status code: {searchResponse.StatusCode}. Response: {errorContent}");
            }
        }
        catch (TaskCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
        {
            // The filter only admits cancellations whose token was signalled; any other
            // TaskCanceledException falls through to the general handler below.
            _logger.ELog($"Request timed out for file path '{filePath}': {ex.Message}");
        }
        catch (HttpRequestException ex)
        {
            _logger.ELog($"HTTP request error while searching for file '{filePath}': {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.ELog($"An unexpected error occurred while searching for file '{filePath}': {ex.Message}");
        }
        // Reached for every outcome that found no item: empty results, a failed status, or a
        // caught exception.
        return null;
    }

    /// <summary>
    /// Searches for a media file by its title and returns a playback URL.
    /// </summary>
    /// <param name="title">The title of the movie.</param>
    /// <returns>A unique URL to a web player, or null if the movie is not found.</returns>
    public async Task<string?> GetPlaybackUrlForMovieTitleAsync(string title)
    {
        _logger.DLog("Attempting to find playback URL for movie title: " + title);

        // Same lazy user-then-server resolution as the file-path lookup, each result cached for
        // later calls.
        if (string.IsNullOrEmpty(_userId))
        {
            await GetUserIdAsync();
        }

        if (string.IsNullOrEmpty(_userId))
        {
            _logger.ELog("Cannot proceed without a valid User ID.");
            return null;
        }

        if (string.IsNullOrEmpty(_serverId))
        {
            await GetServerIdAsync();
        }

        if (string.IsNullOrEmpty(_serverId))
        {
            _logger.ELog("Cannot proceed without a Server ID.");
            return null;
        }

        // Spaces become "+" and punctuation is percent-encoded, so "Alien: Covenant" is sent as
        // "Alien%3a+Covenant".
        string encodedTitle = HttpUtility.UrlEncode(title);
        // IncludeItemTypes=Movie restricts the search to movie types
        string searchUrl = $"/Users/{_userId}/Items?Recursive=true&IncludeItemTypes=Movie&SearchTerm={encodedTitle}";

        try
        {
            var searchResponse = await _httpClient.GetAsync(searchUrl);
            _logger.DLog($"Received response status code: {searchResponse.StatusCode}");
            if (searchResponse.IsSuccessStatusCode)
            {
                var searchContent = await searchResponse.Content.ReadAsStringAsync();

                // Check if Emby returned any items
                var items = JsonSerializer.Deserialize<EmbyItemsResponse>(searchContent);
                if (items?.Items != null && items.Items.Count > 0)
                {
                    // The first result of a text search is taken as the match, so a broader title
                    // can win over an exact one if the server ranks it first.
                    string itemId = items.Items[0].Id;
                    string playbackUrl = $"{_serverUrl}/web/index.html#!/item?id={itemId}&serverId={_serverId}";
                    _logger.ILog($"Found item with ID '{itemId}'. Playback URL: {playbackUrl}");
                    return playbackUrl;
                }
                else
                {
                    _logger.WLog($"Movie with title '{title}' not found in the Emby library.");
                }
            }
            else
            {
                var errorContent = await searchResponse.Content.ReadAsStringAsync();
                _logger.WLog($"Emby API request failed with status code: {searchResponse.StatusCode}. Response: {errorContent}");
            }
        }
        catch (TaskCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
        {
            _logger.ELog($"Request timed out for movie title '{title}': {ex.Message}");
        }
        catch (HttpRequestException ex)
        {
            _logger.ELog($"HTTP request error while searching for movie '{title}': {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.ELog($"An unexpected error occurred while searching for movie '{title}': {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Searches for a media file by its TMDb ID and returns a playback URL.
    /// </summary>
    /// <param name="tmdbId">The TMDb ID of the movie.</param>
    /// <returns>A unique URL to a web player, or null if the movie is not found.</returns>
    public async Task<string?> GetPlaybackUrlForTmdbIdAsync(int tmdbId)
    {
        _logger.DLog($"Attempting to find playback URL for movie with TMDb ID: {tmdbId}");

        // Same lazy user-then-server resolution as the other lookups.
        if (string.IsNullOrEmpty(_userId))
        {
            await GetUserIdAsync();
        }

        if (string.IsNullOrEmpty(_userId))
        {
            _logger.ELog("Cannot proceed without a valid User ID.");
            return null;
        }

        if (string.IsNullOrEmpty(_serverId))
        {
            await GetServerIdAsync();
        }

        if (string.IsNullOrEmpty(_serverId))
        {
            _logger.ELog("Cannot proceed without a Server ID.");
            return null;
        }
        // Use the SearchTerm to find the movie by TMDb ID.
        string searchUrl = $"/Users/{_userId}/Items?Recursive=true&SearchTerm={tmdbId}";

        try
        {
            var searchResponse = await _httpClient.GetAsync(searchUrl);
            _logger.DLog($"Received response status code: {searchResponse.StatusCode}");
            if (searchResponse.IsSuccessStatusCode)
            {
                var searchContent = await searchResponse.Content.ReadAsStringAsync();

                var items = JsonSerializer.Deserialize<EmbyItemsResponse>(searchContent);
                // Any item the text search returns counts as a match; only its Id is read.
                if (items?.Items != null && items.Items.Count > 0)
                {
                    // Return the first matching item's playback URL
                    string itemId = items.Items[0].Id;
                    string playbackUrl = $"{_serverUrl}/web/index.html#!/item?id={itemId}&serverId={_serverId}";
                    _logger.ILog($"Found item with ID '{itemId}'. Playback URL: {playbackUrl}");
                    return playbackUrl;
                }
                else
                {
                    _logger.WLog($"Movie with TMDb ID '{tmdbId}' not found in the Emby library.");
                }
            }
            else
            {
                var errorContent = await searchResponse.Content.ReadAsStringAsync();
                _logger.WLog($"Emby API request failed with status code: {searchResponse.StatusCode}. Response: {errorContent}");
            }
        }
        catch (TaskCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
        {
            _logger.ELog($"Request timed out for movie with TMDb ID '{tmdbId}': {ex.Message}");
        }
        catch (HttpRequestException ex)
        {
            _logger.ELog($"HTTP request error while searching for movie with TMDb ID '{tmdbId}': {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.ELog($"An unexpected error occurred while searching for movie with TMDb ID '{tmdbId}': {ex.Message}");
        }
        return null;
    }
}
/// <summary>
/// Only Id is read by the lookups; Path is filled by deserialization but not used in this class.
/// </summary>
public class EmbyItemDto
{
    public string Id { get; set; }
    public string Path { get; set; }
}

/// <summary>
/// Wraps the item query response; the lookups read only Items, and TotalRecordCount is not used
/// here.
/// </summary>
public class EmbyItemsResponse
{
    public List<EmbyItemDto> Items { get; set; }
    public int TotalRecordCount { get; set; }
}
