namespace PelreZo.Helpers
{
    /// <summary>
    /// The folders the server keeps its data in, all under one base folder
    /// </summary>
    public static class DirectoryHelper
    {
        /// <summary>
        /// The base folder, the working directory unless set
        /// </summary>
        public static string BaseDirectory { get; set; } = Directory.GetCurrentDirectory();

        public static string DataDirectory => Path.Combine(BaseDirectory, "Data");
        public static string LoggingDirectory => Path.Combine(BaseDirectory, "Logs");
        public static string LibraryFilesLoggingDirectory => Path.Combine(LoggingDirectory, "LibraryFiles");
        public static string ManualLibrary => Path.Combine(DataDirectory, "ManualLibrary");
    }

    public static class HttpHelper
    {
        public static HttpClient Client { get; } = new();
    }
}

namespace PelreZo.Plugin.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Gets the name of a file without its folder or extension
        /// </summary>
        public static string GetShortFileNameWithoutExtension(string fileName) => Path.GetFileNameWithoutExtension(fileName);

        /// <summary>
        /// Gets the extension of a file, with the dot
        /// </summary>
        public static string GetExtension(string fileName) => Path.GetExtension(fileName);
    }
}
