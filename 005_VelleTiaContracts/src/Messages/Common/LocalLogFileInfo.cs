namespace VelleTia.Contracts.Messages.Common;

/// <summary>A file present in the local log directory.</summary>
public sealed record LocalLogFileInfo(string Name, long Bytes, DateTimeOffset ModifiedAt);
