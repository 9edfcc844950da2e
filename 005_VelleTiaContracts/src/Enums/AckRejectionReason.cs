/*
 * Two reasons an acknowledgement can be rejected, numbered from zero.
 */
namespace VelleTia.Contracts.Enums;

public enum AckRejectionReason
{
    BusyUpdating,
    QueueUnavailable
}
