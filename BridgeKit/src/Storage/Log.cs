using System.Diagnostics;

namespace Bridge.Kit.Storage;

/// <summary>
/// The process's log: a file under Paths.Logs named after the process, written from any thread.
/// Lines logged before Start are kept in memory only.
/// </summary>
public static class Log
{
    private const int Kept = 500;
    private static readonly object Gate = new();
    private static readonly Queue<string> Recent = new();
    private static StreamWriter? _file;

    public static void Start()
    {
        lock (Gate)
        {
            if (_file != null) return;
            try
            {
                Directory.CreateDirectory(Paths.Logs);
                var path = Path.Combine(Paths.Logs, Process.GetCurrentProcess().ProcessName + ".log");
                // One earlier log is kept beside the new one once it passes 1 MB.
                if (File.Exists(path) && new FileInfo(path).Length > 1 << 20) File.Move(path, Path.ChangeExtension(path, ".old.log"), true);
                // Each line is written through, so the file is whole while Bridge runs.
                _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                foreach (var line in Recent) _file.WriteLine(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _file = null; }
        }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Error(string message, Exception? exception) => Write("ERROR", exception == null ? message : message + ": " + exception);

    public static void Flush()
    {
        lock (Gate) try { _file?.Flush(); } catch (IOException) { }
    }

    /// <summary>The last lines of this run, oldest first.</summary>
    public static IEnumerable<string> RecentLines()
    {
        lock (Gate) return Recent.ToArray();
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        lock (Gate)
        {
            Recent.Enqueue(line);
            if (Recent.Count > Kept) Recent.Dequeue();
            try
            {
                _file?.WriteLine(line);
            }
            catch (IOException) { }
        }
    }
}
