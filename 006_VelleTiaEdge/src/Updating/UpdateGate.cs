using VelleTia.Contracts.Enums;

namespace VelleTia.Edge.Updating;

/// <summary>
/// Lets an update process take exclusive control of the device. While the gate is engaged the dispatcher rejects ordinary commands, so a
/// repair or inventory collection cannot interrupt a running switchover.
/// </summary>
public sealed class UpdateGate
{
    private volatile bool _staging;
    private volatile bool _updateOnly;

    /// <summary>
    /// The commands are held back: either an update process is staging, or the installation is in the update-only state.
    /// </summary>
    public bool IsHoldingCommands => _staging || _updateOnly;

    /// <summary>The rejection reason reported for held-back commands; always <see cref="AckRejectionReason.BusyUpdating" />.</summary>
    public AckRejectionReason Reason => AckRejectionReason.BusyUpdating;

    /// <summary>Claims staging; refuses when another process already owns it.</summary>
    public bool TryBeginStaging()
    {
        // The check and the set share one lock, so two callers cannot both claim staging.
        lock (this)
        {
            if (_staging)
            {
                return false;
            }

            _staging = true;
            return true;
        }
    }

    /// <summary>Releases the staging claim.</summary>
    public void EndStaging()
    {
        lock (this)
        {
            _staging = false;
        }
    }

    /// <summary>Sets or clears the update-only state, in which no command executes.</summary>
    public void SetUpdateOnly(bool updateOnly)
    {
        // Update-only is a plain flag with no ownership, so the last caller wins; staging is a
        // claim that only one caller can hold.
        _updateOnly = updateOnly;
    }
}
