/*
 * Run states: RequestStatus's five in the same order, plus Skipped appended last.
 */
namespace VelleTia.Contracts.Enums;

public enum RunStatus { Queued, Running, Succeeded, Failed, Cancelled, Skipped }
