/*
 * Describes the agent-to-server message that returns a window of one local log file's entries. It
 * also carries the file list, the file's byte size, flags for entries before and after the window,
 * a shortened flag, and the retention days and their source. JSON reading goes through a private
 * constructor that forwards to the primary one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>Result of serving an AgentLocalLog request: a window of the selected file's entries plus the file manifest and effective retention.</summary>
[MessageType("LocalLogResult", Direction.AgentToServer)]
public sealed record LocalLogResult(
    Guid RequestId,
    IReadOnlyList<LocalLogFileInfo> Files,
    string? File,
    long FileBytes,
    IReadOnlyList<LocalLogEntry> Entries,
    bool MoreBefore,
    bool MoreAfter,
    bool Shortened,
    int RetentionDays,
    string RetentionSource) : IMessage
{
    /// <summary>
    /// The deserializer uses this constructor. It moves file to the last position with a default of
    /// null, so a payload without a file value yields File as null. All other values pass unchanged
    /// to the primary constructor.
    /// </summary>
    [JsonConstructor]
    private LocalLogResult(
        Guid requestId,
        IReadOnlyList<LocalLogFileInfo> files,
        long fileBytes,
        IReadOnlyList<LocalLogEntry> entries,
        bool moreBefore,
        bool moreAfter,
        bool shortened,
        int retentionDays,
        string retentionSource,
        string? file = null)
        : this(requestId, files, file, fileBytes, entries, moreBefore, moreAfter, shortened, retentionDays, retentionSource)
    {
    }
}
