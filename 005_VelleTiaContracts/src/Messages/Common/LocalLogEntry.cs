using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.Common;

/// <summary>One entry of a local diagnostic log; Ts is Unix-epoch milliseconds.</summary>
public sealed record LocalLogEntry(long Ts, LogLevel Level, string Message, string? Exception = null);
