/*
 * Agent update stages; unset reads as Assigned, and inserting renumbers later members.
 */
namespace VelleTia.Contracts.Enums;

public enum AgentUpdateStage
{
    Assigned,
    WaitingForSteps,
    Downloading,
    Verified,
    Restarting,
    Online,
    Failed,
    RolledBack,
    AwaitingApproval
}
