/*
 * Writes one crash report per call into a crash-logs folder under the config root and keeps only
 * the newest 20; any failure is swallowed and reported as a null return.
 */
namespace AldaNo.Core.Services;

public static class CrashLogger
{
    public static string CrashLogDirectory => Path.Combine(AppDataPaths.GetConfigRoot(), "AldaNo", "crash-logs");

    public static string? Write(string source, object? exceptionObject)
    {
        try
        {
            Directory.CreateDirectory(CrashLogDirectory);

            // The millisecond timestamp in the name sorts lexically in time order, which
            // TrimOldLogs relies on.
            var path = Path.Combine(
                CrashLogDirectory,
                $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");

            var header = $"Source: {source}\nTime:   {DateTime.Now:O}\nOS:     {Environment.OSVersion}\n\n";

            // A null exception object still produces a file with a placeholder body.
            var body = exceptionObject?.ToString() ?? "(no exception object)";
            var content = header + body + "\n";

            File.WriteAllText(path, content);

            TrimOldLogs();

            return path;
        }
        catch
        {
            // Never let logging itself throw.
            return null;
        }
    }

    private static void TrimOldLogs()
    {
        try
        {
            // Names sorted descending put the newest first, so skipping 20 leaves only older files
            // to delete.
            foreach (var f in Directory.GetFiles(CrashLogDirectory, "crash-*.log")
                                      .OrderByDescending(f => f)
                                      .Skip(20))
            {
                File.Delete(f);
            }
        }
        catch
        {
            // best-effort
        }
    }
}
