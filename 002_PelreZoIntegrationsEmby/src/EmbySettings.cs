namespace PelreZo.Integrations.Emby;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Settings used to connect Emby
/// </summary>
public class EmbySettings
{
    /// <summary>
    /// Gets or sets the Emby server location, ie http://127.0.0.1:8096
    /// </summary>
    public string ServerUrl { get; set;  } = string.Empty;

    /// <summary>
    /// Gets or sets the API key to use to connect to Emby
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the username of the user to store history against
    /// </summary>
    public string User { get; set; } = string.Empty;

    /// <summary>
    /// Path mappings, ie:
    ///  - server location
    ///  - local on PelreZo server
    /// This is used when talking to Emby to convert paths to be relative to where Emby is mounted
    /// </summary>
    public List<KeyValuePair<string, string>> Mapping { get; set; }

    /// <summary>
    /// Maps a path based on the mapping for emby
    /// </summary>
    /// <param name="path">the path to convert</param>
    /// <returns>the mapped path</returns>
    public string Map(string path)
    {
        // Null and empty both map to an empty string rather than null.
        if (string.IsNullOrEmpty(path))
            return string.Empty;
        string result = path;
        // Without mappings the path is returned unchanged, keeping its original separators.
        if (Mapping != null && Mapping.Count > 0)
        {
            // Slashes are normalised first so keys written with either separator can match.
            result = result.Replace("\\", "/");
            // Each mapping applies to the result of the previous one, so the list order matters
            // when prefixes overlap.
            foreach (var map in Mapping)
            {
                if (string.IsNullOrEmpty(map.Value) || string.IsNullOrEmpty(map.Key))
                    continue;
                // Escaping keeps characters like '.' or '(' in a path literal, and the "^" anchor
                // below only replaces a prefix, matched case-insensitively.
                var replacePath = Regex.Escape(map.Key.Replace("\\", "/"));
                var rightValue = map.Value.Replace("\\", "/");

                result = Regex.Replace(result, "^" + replacePath, rightValue, RegexOptions.IgnoreCase);
            }

            char seperator = Path.DirectorySeparatorChar;
            if (seperator != '/')
                result = result.Replace('/', seperator);
            // A path that started with "//" is treated as a UNC share and uses backslashes even on
            // a '/' platform; "//nas/tv" becomes "\\nas\tv".
            if (path.StartsWith("//"))
                result = result.Replace('/', '\\');
        }
        return result;
    }
}
