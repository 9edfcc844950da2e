using Microsoft.Extensions.Logging;
using VelleTia.Edge.Hosting;

namespace VelleTia.Edge.Diagnostics;

/// <summary>
/// Deletes this product's own log files older than the retention days, and the update downloads
/// an interrupted staging left in the data root's tmp directory. Files of other products are kept.
/// </summary>
public sealed class LocalLogRetention(
    EdgeProduct product,
    string logsDirectory,
    string dataRoot,
    int retentionDays,
    TimeProvider time,
    ILogger logger)
{
    public void Prune()
    {
        var cutoff = time.GetUtcNow().UtcDateTime.AddDays(-retentionDays);
        foreach (var prefix in product.LogFilePrefixes)
        {
            Delete(logsDirectory, prefix + "*", cutoff);
        }

        Delete(Path.Combine(dataRoot, "tmp"), product.TemporaryFilePrefix + "-*", DateTime.MaxValue);
    }

    private void Delete(string directory, string pattern, DateTime cutoff)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(directory, pattern))
        {
            if (File.GetLastWriteTimeUtc(file) >= cutoff)
            {
                continue;
            }

            try
            {
                File.Delete(file);
                logger.LogInformation("Removed old local file {File}.", file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("Could not remove {File}: {Error}", file, ex.Message);
            }
        }
    }
}
