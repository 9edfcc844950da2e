using System.Globalization;
using VelleTia.Contracts.Messages.Common;
using Serilog;
using Serilog.Events;

namespace VelleTia.Edge.Diagnostics;

/// <summary>
/// Settings for an agent's or bridge's rolling local log.
/// </summary>
public sealed record LocalLogOptions
{
    /// <summary>Calendar days of local logs kept.</summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>Size limit of one log file; a full file rolls over to a new one.</summary>
    public const long DefaultFileSizeLimitBytes = 100 * 1024 * 1024;

    /// <summary>
    /// Values below 1 are replaced by the default in LocalLogFile rather than rejected.
    /// </summary>
    public int RetentionDays { get; init; } = DefaultRetentionDays;
    public LogEventLevel MinimumLevel { get; init; } = LogEventLevel.Information;
    public long FileSizeLimitBytes { get; init; } = DefaultFileSizeLimitBytes;
}

/// <summary>
/// One product instance's local Serilog file sink. Agent and bridge differ
/// only by product and logs directory.
/// </summary>
public sealed class LocalLogFile
{
    public const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:l} {Properties:j}{NewLine}{Exception}";

    public LocalLogFile(string logsDirectory, string fileName, LocalLogOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(options);

        // A zero or negative value must not remove the diagnostics needed to
        // repair the machine; fall back to the defaults and report the invalid
        // value once the logger exists.
        PathTemplate = Path.Combine(logsDirectory, fileName + "-.log");
        if (options.RetentionDays < 1)
        {
            ConfigurationWarning =
                $"Agent:LogRetentionDays must be at least 1 and is {options.RetentionDays}; "
                + $"keeping {LocalLogOptions.DefaultRetentionDays} days of local logs instead.";
            options = options with { RetentionDays = LocalLogOptions.DefaultRetentionDays };
        }

        // A non-positive size limit is replaced silently, unlike retention, which produces a
        // ConfigurationWarning.
        if (options.FileSizeLimitBytes < 1)
        {
            options = options with { FileSizeLimitBytes = LocalLogOptions.DefaultFileSizeLimitBytes };
        }

        Options = options;
    }

    public string PathTemplate { get; }
    public LocalLogOptions Options { get; }
    public string? ConfigurationWarning { get; }

    public LoggerConfiguration ApplyTo(LoggerConfiguration configuration, bool diagnosticConsole = false)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A diagnostic console run lowers the logger minimum to Debug so other
        // sinks may be more detailed; the file keeps the configured level.
        var configuredLevel = Options.MinimumLevel;
        // Only raises verbosity: a configured Verbose or Debug level is kept as is.
        var effectiveLevel = diagnosticConsole && configuredLevel > LogEventLevel.Debug
            ? LogEventLevel.Debug
            : configuredLevel;

        return configuration
            .MinimumLevel.Is(effectiveLevel)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Information)
            .MinimumLevel.Override("System.Net.Http.HttpClient", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                PathTemplate,
                configuredLevel,
                OutputTemplate,
                formatProvider: CultureInfo.InvariantCulture,
                fileSizeLimitBytes: Options.FileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                shared: OperatingSystem.IsWindows(),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: null,
                retainedFileTimeLimit: null);
    }
}

/// <summary>
/// One bounded page of a local diagnostic log. <see cref="File"/> names a
/// current rolling partition or a retained archive. <see cref="MoreBefore"/>
/// means older lines remain in that same file; <see cref="MoreAfter"/> means
/// newer lines remain.
/// </summary>
public sealed record LocalLogPage(
    IReadOnlyList<LocalLogFileInfo> Files,
    string? File,
    long FileBytes,
    IReadOnlyList<LocalLogEntry> Entries,
    bool MoreBefore,
    bool MoreAfter,
    bool Shortened);

public sealed class LocalLogFileNotFoundException : Exception
{
    public LocalLogFileNotFoundException(string message) : base(message) { }
}
