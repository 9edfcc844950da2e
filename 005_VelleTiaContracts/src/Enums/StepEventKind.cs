/*
 * Kinds of step event; an unset value reads as Started.
 */
namespace VelleTia.Contracts.Enums;

public enum StepEventKind { Started, Progress, Log, Finished, Failed, Cancelled }
