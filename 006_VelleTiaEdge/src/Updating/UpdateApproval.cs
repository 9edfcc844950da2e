using VelleTia.Contracts.Messages.Common;
using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleTia.Edge.Updating;

/// <summary>
/// The update that was assigned but must not be installed on its own authority, because automatic updates are off on this machine.
/// </summary>
/// <param name="Version">The assigned version name.</param>
/// <param name="Url">Where the update archive is downloaded from.</param>
/// <param name="Sha256">Hex SHA-256 of the archive, as stated by the server.</param>
/// <param name="Signature">The signature the server sent with the archive.</param>
/// <param name="ReceivedAt">When this agent learned about it.</param>
/// <remarks>
/// What gets cached here is the whole assignment, not just a display name, so the approval can never install something that was not
/// assigned.
/// </remarks>
public sealed record PendingUpdate(string Version, string Url, string Sha256, string Signature, DateTimeOffset ReceivedAt)
{
    /// <summary>The assignment exactly as the server sent it; nothing of it is lost when the update is stored.</summary>
    public AgentUpdate ToAgentUpdate()
    {
        return new AgentUpdate(Version, Url, Sha256, Signature);
    }
}

/// <summary>Decides what to do with an assigned update and remembers one that waits for approval.</summary>
public sealed class UpdateApproval
{
    /// <summary>The file the pending update is kept in, next to the agent's local state.</summary>
    public const string StateFileName = "pending-update.json";
    private readonly string _stateFile;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    private PendingUpdate? _pending;

    /// <param name="paths">Where the agent keeps its writable state.</param>
    /// <param name="time">The clock that timestamps the pending update.</param>
    /// <param name="logger">Where the decisions are written down.</param>
    public UpdateApproval(AgentPaths paths, TimeProvider? time = null, ILogger<UpdateApproval>? logger = null)
        : this(Path.Combine(paths.DataRoot, StateFileName), time, logger)
    {
    }

    private readonly Lock _gate = new();

    public UpdateApproval(string stateFile, TimeProvider? time = null, ILogger<UpdateApproval>? logger = null)
    {
        _stateFile = stateFile;
        _time = time ?? TimeProvider.System;
        _logger = logger ?? NullLogger<UpdateApproval>.Instance;
        // The pending update is loaded once at construction; afterwards the in-memory copy is what
        // counts, and the file only mirrors it.
        _pending = Read();
    }

    /// <summary>The file the pending update is kept in.</summary>
    public string StateFile => _stateFile;

    /// <summary>The update that waits for approval, or <see langword="null" /> when there is none.</summary>
    public PendingUpdate? Pending
    {
        get
        {
            lock (_gate)
            {
                return _pending;
            }
        }
    }

    /// <summary>Decides what one assigned update means on this machine and remembers it for later.</summary>
    public UpdateApprovalDecision Offer(AgentUpdate? update, string runningVersion, bool installAutomatically)
    {
        // An empty assignment or one equal to the running version means there is nothing to
        // approve, so any stale pending update is dropped.
        if (update is null || AgentVersions.Same(update.Version, runningVersion))
        {
            Clear();
            return UpdateApprovalDecision.None;
        }

        // An invalid name is ignored without clearing, so a bad assignment cannot discard an
        // update already waiting for approval.
        if (!AgentInstallLayout.IsValidVersionName(update.Version))
        {
            _logger.LogWarning("Ignoring the assigned version '{Version}': it is not a valid version name.", update.Version);
            return UpdateApprovalDecision.None;
        }

        // Automatic installs drop the pending record so a later switch to manual approval does not
        // offer an update that was already installed.
        if (installAutomatically)
        {
            Clear();
            return UpdateApprovalDecision.InstallNow;
        }

        lock (_gate)
        {
            var pending = _pending;
            // A re-delivery of the same assignment keeps the original receive time and skips the
            // file write.
            if (pending is not null && SameUpdate(pending, update))
            {
                return UpdateApprovalDecision.AwaitingApproval;
            }

            var fresh = new PendingUpdate(update.Version, update.Url, update.Sha256, update.Signature, _time.GetUtcNow());
            _pending = fresh;
            // The write happens under the lock so the file and the in-memory copy cannot get out
            // of step with a concurrent Clear.
            Write(fresh);
        }

        _logger.LogInformation("Version {Version} is available and waits for approval: automatic updates are off on this machine.", update.Version);
        return UpdateApprovalDecision.AwaitingApproval;
    }

    /// <summary>Returns the pending update for installation.</summary>
    /// <returns>The assignment to install now, or <see langword="null" /> when nothing is waiting.</returns>
    public AgentUpdate? Approve(string runningVersion)
    {
        var pending = Pending;
        if (pending is null)
        {
            return null;
        }

        // A pending version that is already running has been installed elsewhere, so it is
        // discarded rather than installed again.
        if (AgentVersions.Same(pending.Version, runningVersion))
        {
            Clear();
            return null;
        }

        _logger.LogInformation("Version {Version} was approved for installation.", pending.Version);

        return pending.ToAgentUpdate();
    }

    /// <summary>Removes the pending update, for instance once the server stops assigning it.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Returns early only when both memory and file are empty, so a file left behind by a
            // failed delete is still retried.
            if (_pending is null && !File.Exists(_stateFile))
            {
                return;
            }

            _pending = null;
            try
            {
                File.Delete(_stateFile);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "Could not delete {File}; it is replaced or removed on the next assignment.", _stateFile);
            }
        }
    }

    private static bool SameUpdate(PendingUpdate pending, AgentUpdate update)
    {
        // The signature is part of the identity: the same assigned version with a different signature is not an idempotent re-delivery,
        // so it waits for approval again.
        return AgentVersions.Same(pending.Version, update.Version) && pending.Url == update.Url
            && string.Equals(pending.Sha256, update.Sha256, StringComparison.OrdinalIgnoreCase) && pending.Signature == update.Signature;
    }

    private PendingUpdate? Read()
    {
        try
        {
            if (!File.Exists(_stateFile))
            {
                return null;
            }

            var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(_stateFile), LocalStateJson.Options);
            // A file without a valid version name, a URL or a hash is treated as absent rather
            // than offered for approval.
            if (pending is null || !AgentInstallLayout.IsValidVersionName(pending.Version) || string.IsNullOrWhiteSpace(pending.Url)
                || string.IsNullOrWhiteSpace(pending.Sha256))
            {
                _logger.LogWarning("Ignoring {File}: it does not describe a version.", _stateFile);
                return null;
            }

            return pending;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(exception, "Could not read {File}; the server assigns the version again on the next connection.", _stateFile);
            return null;
        }
    }

    private void Write(PendingUpdate pending)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            // Writing to a temporary file and moving it over keeps a crash mid-write from leaving
            // a half-written state file that Read would reject.
            var temporary = _stateFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(pending, LocalStateJson.Options));
            File.Move(temporary, _stateFile, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not save the pending update to {File}; it holds until the process restarts.", _stateFile);
        }
    }
}

/// <summary>
/// Serializes the local state files the same way when they are written and when they are read.
/// </summary>
internal static class LocalStateJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // Enums are stored by name, so a reordered enum or an added member can never reinterpret an existing file.
        Converters = { new JsonStringEnumConverter() }
    };
}
