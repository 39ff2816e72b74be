namespace Bridge.Kit.Storage;

/// <summary>Turns an exception into a sentence for the user; the details go to the log.</summary>
public static class Errors
{
    public static string Plain(Exception exception, string logPrefix)
    {
        Log.Error(logPrefix, exception);
        return exception switch
        {
            Ipc.Plain => exception.Message,
            UnauthorizedAccessException => "Windows didn't allow it.",
            FileNotFoundException or DirectoryNotFoundException => "A file it needs isn't there.",
            PathTooLongException => "A path is too long.",
            IOException io when (io.HResult & 0xFFFF) is 0x70 or 0x27 => "The disk is full.",
            IOException => "A file is in use or can't be read.",
            _ => "Something went wrong; the log has the details.",
        };
    }
}
