namespace VelleTia.Contracts.Enums;

/// <summary>A reverse tunnel against a new target is inert until a person lets it run — a trusted agent is a lateral-movement path by definition.</summary>
public enum TunnelApproval
{
    /// <summary>Proposed by an agent and waiting on a person.</summary>
    Pending,
    /// <summary>Live on the agent's allow-list.</summary>
    Approved,
    /// <summary>Refused. Kept rather than deleted, so it reads as a decision rather than as though nothing had ever been asked.</summary>
    Rejected,
}
