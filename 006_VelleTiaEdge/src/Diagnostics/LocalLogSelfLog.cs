/*
 * Captures Serilog's internal error messages in one capped file in the logs directory. Enable
 * makes Write the SelfLog sink. Write stamps each message with the injected clock and appends it
 * under a lock so concurrent lines never interleave. On I/O or access errors it falls back to
 * stderr.
 */
using System.IO;
using Serilog.Debugging;

namespace VelleTia.Edge.Diagnostics;

/// <summary>
/// Persists Serilog's internal diagnostics in a size-capped local file, falling back to stderr
/// when the file cannot be written.
/// </summary>
public sealed class LocalLogSelfLog
{
    public const string FileSuffix = "-selflog.log";
    public const long MaxBytes = 1_048_576;
    public const string Source = "Serilog.SelfLog";

    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();

    public LocalLogSelfLog(string logsDirectory, string fileName,
        Func<DateTimeOffset>? now = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        FilePath = Path.Combine(logsDirectory, fileName + FileSuffix);
        _now = now ?? (static () => DateTimeOffset.Now);
    }

    public string FilePath { get; }

    public void Enable() => SelfLog.Enable(Write);

    public void Write(string message)
    {
        var line = $"{_now():yyyy-MM-dd HH:mm:ss.fff zzz} [ERR] {Source}: {message.TrimEnd()}{Environment.NewLine}";
        lock (_gate)
        {
            try
            {
                var info = new FileInfo(FilePath);
                // Size is checked before appending, so the file can overshoot MaxBytes by one
                // line; once capped, messages are dropped silently rather than sent to stderr.
                if (info.Exists && info.Length >= MaxBytes) return;
                File.AppendAllText(FilePath, line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine(line.TrimEnd());
            }
        }
    }
}
