using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Updating;

// The client's self-report: which version is running, in which process, when
// it was written and whether the client is connected.
public sealed class AgentHealthFile(string filePath, TimeProvider clock)
{
    // Publishing is a rename, and on Windows a rename aimed at a file something
    // still holds fails with "being used by another process". A few short
    // retries ride that out before giving up.
    private const int PublishAttempts = 6;

    private static readonly TimeSpan PublishRetryDelay = TimeSpan.FromMilliseconds(100);

    // A single failure must not tear the client down; it is retried at this interval.
    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(1);

    public string FilePath { get; } = filePath;

    public void Write(string version, bool connected)
    {
        // The timestamp is taken once, so publish retries do not change it.
        var health = new AgentHealth(version, Environment.ProcessId, clock.GetUtcNow(), connected);

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

        // Replace in place rather than delete-then-write, so there is no gap
        // where the file briefly does not exist.
        var temp = FilePath + ".tmp";
        // Any temp file left by an earlier failed publish is overwritten here.
        File.WriteAllText(temp, JsonSerializer.Serialize(health, LocalStateJson.Options));

        // The loop ends only by returning or by the exception escaping: on the sixth attempt the
        // filter is false, so that failure propagates. Worst case is five sleeps of 100 ms, about
        // half a second.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Publish(temp);
                return;
            }
            catch (Exception ex) when (attempt < PublishAttempts
                && ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(PublishRetryDelay);
            }
        }
    }

    // Keep writing until the report has been written once, or until stopped.
    //
    // Write's own retries cover a short moment of contention and then give up;
    // past that the only thing left is to try again next interval. The first
    // failure is logged as an error, later ones quietly.
    public async Task WriteUntilWrittenAsync(string version, bool connected,
        ILogger logger, CancellationToken stoppingToken)
    {
        var attempt = 1;
        while (true)
        {
            stoppingToken.ThrowIfCancellationRequested();
            try
            {
                Write(version, connected);
                // Counts outer rounds; each round may include up to six publish tries.
                if (attempt > 1)
                    logger.LogInformation("Wrote the health report to {File} after {Attempts} attempts.",
                        FilePath, attempt);
                return;
            }
            // Only file I/O failures are retried; anything else surfaces.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == 1)
                    logger.LogError(ex, "Could not write the health report to {File}; retrying every {Interval}.",
                        FilePath, RetryInterval);
                else
                    logger.LogDebug(ex, "Still could not write the health report to {File}.", FilePath);
            }

            // Waiting through the clock lets a substitute TimeProvider drive the interval.
            // Cancellation surfaces as OperationCanceledException, which the catch does not
            // swallow.
            await Task.Delay(RetryInterval, clock, stoppingToken).ConfigureAwait(false);
            attempt++;
        }
    }

    // File.Replace where the file exists, a move otherwise, so a reader sees
    // the old report or the new one.
    private void Publish(string temporaryFile)
    {
        // If the file is deleted between the check and File.Replace, the replace throws
        // FileNotFoundException, an IOException, and the retry then takes the move branch.
        if (File.Exists(FilePath)) File.Replace(temporaryFile, FilePath, null);
        else File.Move(temporaryFile, FilePath);
    }

    public AgentHealth? TryRead()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;

            // Share write and delete so the reader's hold does not block the
            // writer's replace; the file is closed again before parsing.
            string json;
            using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                json = reader.ReadToEnd();
            return string.IsNullOrWhiteSpace(json) ? null
                : JsonSerializer.Deserialize<AgentHealth>(json, LocalStateJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Missing, locked or malformed files all read as no report.
            return null;
        }
    }

    public void Delete()
    {
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
