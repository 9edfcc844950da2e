/*
 * Who produced a log entry; an unset value reads as Agent.
 */
namespace VelleTia.Contracts.Enums;

public enum LogSource { Agent, Orchestrator, User, Ai }
