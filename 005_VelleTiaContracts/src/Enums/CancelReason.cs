/*
 * Why something was cancelled; an unset value reads as Timeout.
 */
namespace VelleTia.Contracts.Enums;

public enum CancelReason { Timeout, UserRequest }
