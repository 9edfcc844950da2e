/*
 * Log severities numbered zero upward, from Debug to Error, in order.
 */
namespace VelleTia.Contracts.Enums;

public enum LogLevel { Debug, Info, Warn, Error }
