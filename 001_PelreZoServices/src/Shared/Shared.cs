namespace PelreZo.Shared;

public static class CommonVariables
{
    /// <summary>
    /// The library files added by hand, file drop uploads among them, are filed under
    /// </summary>
    public const string ManualLibrary = "Manual Library";

    public static readonly Guid ManualLibraryUid = new("22222222-2222-2222-2222-222222222222");
}

public static class Globals
{
    /// <summary>
    /// If running in a container; the .NET container images set DOTNET_RUNNING_IN_CONTAINER
    /// </summary>
    public static bool IsDocker => Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
}
