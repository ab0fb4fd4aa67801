namespace PelreZo.Common;

/// <summary>
/// A value, or the reason it could not be had
/// </summary>
public class Result<T>
{
    private string error = string.Empty;

    public T Value { get; private init; } = default!;

    public bool IsFailed { get; private init; }

    public static Result<T> Fail(string error) => new() { IsFailed = true, error = error };

    /// <summary>
    /// Tells if this failed, giving the reason
    /// </summary>
    public bool Failed(out string error)
    {
        error = this.error;
        return IsFailed;
    }

    public static implicit operator Result<T>(T value) => new() { Value = value };

    public static implicit operator T(Result<T> result) => result.Value;
}

public static class StringExtensions
{
    /// <summary>
    /// Gives null for an empty string, so ?? can pick a fallback
    /// </summary>
    public static string? EmptyAsNull(this string? text) => string.IsNullOrEmpty(text) ? null : text;
}
