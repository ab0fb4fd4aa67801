using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using PelreZo.FileDropApp;

/// <summary>
/// Email address validator
/// </summary>
public static class EmailValidator
{
    /// <summary>
    /// A list of temp email domains
    /// </summary>
    private static readonly HashSet<string> TempEmailDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "tempmail.com", "10minutemail.com", "guerrillamail.com", "mailinator.com",
        "discard.email", "fakeinbox.com", "temp-mail.org", "yopmail.com"
    };

    /// <summary>
    /// A list of extremely well known email domains
    /// </summary>
    private static readonly HashSet<string> WellKnownDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "yahoo.com", "outlook.com", "hotmail.com", "aol.com", "icloud.com"
    };

    /// <summary>
    /// Dictionary to track whether a email domain has been checked to be disposable
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> CheckedTempDomains = new();

    /// <summary>
    /// Asynchronously checks if a given email address is valid and not from a temp email service.
    /// </summary>
    /// <param name="email">The email address to validate.</param>
    /// <returns>True if valid, false if invalid or temp email.</returns>
    public static async Task<bool> IsValidEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        // Regex check for basic email format validation
        string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        if (!Regex.IsMatch(email, pattern))
        {
            return false;
        }

        // The regex allows exactly one '@', so index 1 is always the whole domain.
        string domain = email.Split('@')[1].ToLower();

        // Quick check against known temp email domains (without making HTTP calls)
        if (WellKnownDomains.Contains(domain))
        {
            return true; // Don't worry about well known domains
        }
        if (TempEmailDomains.Contains(domain))
        {
            return false; // Immediate failure if it's a known temp email domain
        }

        // Only a true (disposable) entry short-circuits here. These entries never expire, and
        // TryAdd keeps the first result stored for a domain.
        if (CheckedTempDomains.TryGetValue(domain, out bool result) && result)
            return false; // Already checked and is a temp domain

        if (ValidDomainsCache.TryGetValue(domain, out var cachedItem))
        {
            // For example, a domain cached at 10:00 is served from here until 13:00 and then
            // looked up online again.
            if (DateTime.Now - cachedItem.Timestamp < CacheExpiration)
                return cachedItem.IsValid;
        }

        // Concurrent first requests for the same domain may each call the API, and the last write
        // to the cache wins.
        bool isDisposable = await IsDisposableDomainOnline(domain);
        ValidDomainsCache[domain] = (!isDisposable, DateTime.Now);
        CheckedTempDomains.TryAdd(domain, isDisposable);
        return !isDisposable;
    }

    /// <summary>
    /// Dictionary cache of validated domains with their validity status to minimize API calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool IsValid, DateTime Timestamp)> ValidDomainsCache = new();

    /// <summary>
    /// Cache expiration duration for validated domains.
    /// </summary>
    private static readonly TimeSpan CacheExpiration = TimeSpan.FromHours(3);

    /// <summary>
    /// Checks an online API to verify if the domain is a known disposable email provider.
    /// </summary>
    /// <param name="domain">The domain to verify.</param>
    /// <returns>True if the domain is a temporary email domain, otherwise false.</returns>
    private static async Task<bool> IsDisposableDomainOnline(string domain)
    {
        try
        {
            string result = await FileDropWebService.HttpClient.GetStringAsync($"https://open.kickbox.com/v1/disposable/{domain}");
            // KickBox returns: {"disposable": true} or {"disposable": false}
            return result.Contains(@"""disposable"":true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure, including a non-success status, counts as not disposable. That result
            // is then cached like a real answer.
            return false; // If API fails, assume email is valid (avoid blocking false positives)
        }
    }    
}
