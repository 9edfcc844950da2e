using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace VelleTia.Edge.Updating;

/// <summary>
/// Discards the two-slot layout (<c>app/current</c> and <c>app/next</c>) that the audit pass replaced, and carries a rollback that was
/// recorded there over to the new marker.
/// </summary>
/// <remarks>
/// First start after the update: the agent launches the installer copy of the running version, which is exactly what a fresh install
/// does, and then gets whatever version the server assigns again. The old state file is never parsed in full; only the fields the run
/// decision needs are read, by name.
/// </remarks>
public sealed class LegacyLayoutMigrator
{
    private readonly AgentInstallLayout _layout;
    private readonly UpdateMarkerStore _markers;
    private readonly ILogger<LegacyLayoutMigrator> _logger;

    public LegacyLayoutMigrator(AgentInstallLayout layout, UpdateMarkerStore markers, ILogger<LegacyLayoutMigrator> logger)
    {
        _layout = layout;
        _markers = markers;
        _logger = logger;
    }

    /// <summary>
    /// Removes the legacy slot directories and carries a rollback that was recorded there over to the new marker. A rollback is the only
    /// part of the old marker worth keeping: it carries the version the server must not assign again.
    /// </summary>
    /// <returns><see langword="true" /> when there was a legacy layout.</returns>
    public bool MigrateIfNeeded()
    {
        // The marker file is read before the slots are checked, since a legacy marker alone,
        // without any slot directory, still counts as a legacy layout.
        var hasMarker = TryReadLegacyMarker(out var failure);
        var hasSlots = Directory.Exists(_layout.LegacyCurrent) || Directory.Exists(_layout.LegacyNext);
        if (!hasMarker && !hasSlots)
        {
            return false;
        }

        _logger.LogWarning("Found the two-slot layout (app/current, app/next) in {App}; discarding it. The installer copy is seeded as the running version "
            + "and the server assigns the pinned version again.", _layout.App);

        // Both slots are deleted independently; a failure on one is logged and retried on the next
        // pass instead of stopping the migration.
        foreach (var slot in new[] { _layout.LegacyCurrent, _layout.LegacyNext })
        {
            TryDelete(slot);
        }

        if (hasMarker)
        {
            // Only a legacy marker is replaced; when just the slot directories remain, the current
            // marker is left as it is.
            _markers.Write(failure is null
                ? UpdateMarker.Initial
                : UpdateMarker.Initial with { State = UpdateState.RolledBack, FailedVersion = failure.Value.Version, FailureReason = failure.Value.Reason });
        }

        return true;
    }

    private bool TryReadLegacyMarker(out (string Version, string? Reason)? failure)
    {
        failure = null;

        try
        {
            if (!File.Exists(_layout.MarkerFile))
            {
                return false;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(_layout.MarkerFile));
            var root = document.RootElement;
            // A file without a slot property is taken to be a new-format marker and left
            // untouched.
            if (root.ValueKind != JsonValueKind.Object || !TryGet(root, "slot", out _))
            {
                return false;
            }

            // The state is matched by name, case-insensitively, so only a rolled-back state with a
            // string target version is carried over.
            if (TryGet(root, "state", out var state) && string.Equals(state.GetString(), nameof(UpdateState.RolledBack), StringComparison.OrdinalIgnoreCase)
                && TryGet(root, "targetVersion", out var version) && version.ValueKind == JsonValueKind.String)
            {
                string? reason = null;
                if (TryGet(root, "failureReason", out var text) && text.ValueKind == JsonValueKind.String)
                {
                    reason = text.GetString();
                }
                // A rollback without a recorded reason still carries a reason so the failed
                // version is never kept without one.
                reason ??= "The update was rolled back for an unrecorded reason.";

                failure = (version.GetString()!, reason);
            }

            return true;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Unreadable or malformed files count as no legacy marker, so a damaged file never
            // stops the supervisor loop.
            return false;
        }
    }

    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        // Names are compared case-insensitively by a linear scan because the legacy file's
        // property casing is not fixed.
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not remove the legacy slot {Directory}; trying again on the next start.", directory);
        }
    }
}
