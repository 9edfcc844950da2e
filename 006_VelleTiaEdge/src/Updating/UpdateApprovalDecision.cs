namespace VelleTia.Edge.Updating;

/// <summary>Decision a queued update currently needs.</summary>
public enum UpdateApprovalDecision
{
    /// <summary>Nothing to install.</summary>
    None,

    /// <summary>Install now.</summary>
    InstallNow,

    /// <summary>Keep the update queued until it is approved.</summary>
    AwaitingApproval
}
