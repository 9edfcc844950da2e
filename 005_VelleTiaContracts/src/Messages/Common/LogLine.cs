using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.Common;

/// <summary>A single log line (text form).</summary>
public sealed record LogLine(string Ts, LogLevel Level, string Msg);
