using VelleTia.Contracts.Messages.Common;
using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Updating;

/// <summary>
/// Persists <see cref="UpdateMarker"/> in the agent's data folder.
/// </summary>
/// <remarks>
/// A missing or unreadable marker never aborts startup. The initial marker is returned instead, because the
/// alternative, a boot loop on a damaged file, is worse than losing rollback bookkeeping.
/// </remarks>
public sealed class UpdateMarkerStore
{
    private readonly string _markerFile;
    private readonly ILogger<UpdateMarkerStore> _logger;

    public UpdateMarkerStore(AgentInstallLayout layout, ILogger<UpdateMarkerStore> logger)
        : this(layout.MarkerFile, logger)
    {
    }

    public UpdateMarkerStore(string markerFile, ILogger<UpdateMarkerStore> logger)
    {
        _markerFile = markerFile;
        _logger = logger;
    }

    /// <summary>The full path of the marker file.</summary>
    public string MarkerFile => _markerFile;

    /// <summary>Reads the marker, or <see cref="UpdateMarker.Initial"/> when there is none to read.</summary>
    public UpdateMarker Read()
    {
        if (!File.Exists(_markerFile))
            return UpdateMarker.Initial;

        try
        {
            var json = File.ReadAllText(_markerFile);
            // An empty or whitespace file is handled here, because the JSON deserializer would
            // throw on it rather than return null.
            if (string.IsNullOrWhiteSpace(json))
            {
                _logger.LogError("Update marker {File} is empty; falling back to the installer copy.", _markerFile);
                return UpdateMarker.Initial;
            }

            var marker = System.Text.Json.JsonSerializer.Deserialize<UpdateMarker>(json, LocalStateJson.Options);
            if (marker is null)
            {
                _logger.LogError("Update marker {File} deserialized to null; falling back to the installer copy.", _markerFile);
                return UpdateMarker.Initial;
            }

            // A version name that is not a valid folder name is rejected whole rather than partly
            // trusted, since the launcher resolves these names to install folders.
            if ((marker.Version is not null && !AgentInstallLayout.IsValidVersionName(marker.Version))
                || (marker.PreviousVersion is not null && !AgentInstallLayout.IsValidVersionName(marker.PreviousVersion))
                || marker.History.Any(version => !AgentInstallLayout.IsValidVersionName(version)))
            {
                _logger.LogError("Update marker {File} names a version that is not a valid folder name; falling back to the installer copy.", _markerFile);
                return UpdateMarker.Initial;
            }

            return marker;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Update marker {File} could not be read; falling back to the installer copy.", _markerFile);
            return UpdateMarker.Initial;
        }
    }

    /// <summary>
    /// Returns the stored outcome of the most recent update attempt, or <c>null</c> when there is none to report.
    /// </summary>
    /// <remarks>
    /// Only a <em>rollback</em> is reported.
    /// </remarks>
    public AgentUpdateFailure? ReadFailure()
    {
        var marker = Read();
        // A rollback without a recorded failed version is not reported, since a failure needs a
        // version to name.
        return marker.State is UpdateState.RolledBack && marker.FailedVersion is { } failedVersion
            ? new AgentUpdateFailure(failedVersion, marker.FailureReason ?? "The update was rolled back for an unrecorded reason.")
            : null;
    }

    /// <summary>
    /// Removes a reported failure once the server has been told of it.
    /// </summary>
    /// <remarks>
    /// The rest of the marker, the installed version and the history, is left intact; only the
    /// fact that a failure was reported is forgotten.
    /// </remarks>
    public void ClearFailure()
    {
        var marker = Read();
        // Any state other than a rollback has nothing to clear, so no write happens and the file
        // is left untouched.
        if (marker.State is not UpdateState.RolledBack)
            return;

        Write(marker with
        {
            State = UpdateState.Stable,
            FailedVersion = null,
            FailureReason = null,
        });
    }

    /// <summary>
    /// Writes the marker atomically: published to a sibling temp file and moved into place, so a power loss can
    /// never leave a half-written JSON file that the next start has to fall back from.
    /// </summary>
    public void Write(UpdateMarker marker)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_markerFile)!);

        // The temp file sits beside the marker so the move stays on one volume and can replace the
        // file in one step.
        var temp = _markerFile + ".tmp";
        var json = System.Text.Json.JsonSerializer.Serialize(marker, LocalStateJson.Options);

        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(json);
            writer.Flush();
            // Flushing the writer alone only reaches the OS buffer; flushToDisk forces the bytes
            // to storage before the move makes them visible.
            stream.Flush(flushToDisk: true);
        }

        // Replacing the target only after the temp file is flushed to disk means a reader sees
        // either the old marker or the new one, never a mix.
        File.Move(temp, _markerFile, overwrite: true);

        _logger.LogInformation(
            "Update marker set to version {Version}, state {State}, history [{History}].",
            marker.Version ?? "(none)",
            marker.State,
            string.Join(", ", marker.History));
    }
}
