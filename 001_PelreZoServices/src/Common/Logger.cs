namespace PelreZo.Common;

/// <summary>
/// The kind of a log line, also used for the toasts shown on a page
/// </summary>
public enum LogType
{
    Error,
    Warning,
    Info,
    Debug
}

/// <summary>
/// A logger the services write to
/// </summary>
public interface ILogger
{
    void ILog(string message);
    void DLog(string message);
    void WLog(string message);
    void ELog(string message);
}

/// <summary>
/// Somewhere a logger writes its lines to
/// </summary>
public interface ILogWriter
{
    void Write(LogType type, string message);
}

/// <summary>
/// Logger that hands each line to every registered writer
/// </summary>
public class Logger : ILogger
{
    private readonly List<ILogWriter> writers = new();

    /// <summary>
    /// The shared logger of the server core
    /// </summary>
    public static Logger Instance { get; } = new();

    public void RegisterWriter(ILogWriter writer)
    {
        lock (writers)
            writers.Add(writer);
    }

    private void Log(LogType type, string message)
    {
        lock (writers)
            foreach (var writer in writers)
                writer.Write(type, message);
    }

    public void ILog(string message) => Log(LogType.Info, message);
    public void DLog(string message) => Log(LogType.Debug, message);
    public void WLog(string message) => Log(LogType.Warning, message);
    public void ELog(string message) => Log(LogType.Error, message);
}

/// <summary>
/// Writes dated lines to one log file a day, named {prefix}-{yyyy-MM-dd}.log, in a folder
/// </summary>
/// <param name="directory">the folder of the log files</param>
/// <param name="prefix">the start of each file name</param>
/// <param name="writeToConsole">if each line is also written to standard output</param>
public class FileLogger(string directory, string prefix, bool writeToConsole) : ILogWriter
{
    public void Write(LogType type, string message)
    {
        var now = DateTime.Now;
        string line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{type.ToString().ToUpperInvariant()}] {message}";
        lock (this)
        {
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, $"{prefix}-{now:yyyy-MM-dd}.log"), line + Environment.NewLine);
        }
        if (writeToConsole)
            Console.WriteLine(line);
    }
}
