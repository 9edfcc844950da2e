namespace VelleTia.Contracts.Logs;

/// <summary>
/// Message result types of the NOW Engine Activity Log, with the default selection
/// and human-readable labels.
/// </summary>
public static class LogResultTypes
{
    /// <summary>Debug line (processors print nested detail under these).</summary>
    public const int Debug = 0;

    /// <summary>Normal process notification.</summary>
    public const int Notification = 1;

    /// <summary>A node's run has started.</summary>
    public const int StartProcess = 2;

    /// <summary>A node's run has finished.</summary>
    public const int EndProcess = 3;

    /// <summary>Immediate data refresh has started.</summary>
    public const int StartUploadNow = 4;

    /// <summary>Warehouse refresh has ended.</summary>
    public const int RefreshEnd = 5;

    /// <summary>RUN NOW procedure ran for a dataview / DW unit.</summary>
    public const int RunNow = 20;

    /// <summary>A command has been started.</summary>
    public const int RunCommand = 30;

    /// <summary>Internal notification.</summary>
    public const int InternalNotification = 40;

    /// <summary>Error message.</summary>
    public const int ErrorInternalNotification = 50;

    /// <summary>Debug message.</summary>
    public const int DebugNotification = 99;

    /// <summary>Editor (Data Studio / Expert Designer) user action.</summary>
    public const int EdUserAction = 100;

    /// <summary>Design Wizard user action.</summary>
    public const int EwUserAction = 101;

    /// <summary>NOW Developer user action.</summary>
    public const int AiUserAction = 102;

    /// <summary>Entry forwarded from a remote process.</summary>
    public const int Remote = 300;

    /// <summary>Run row registered by the agent.</summary>
    public const int AgentRun = 5001;

    /// <summary>
    /// True when entries of this type carry a duration — every type except
    /// <c>StartProcess</c> and <c>EdUserAction</c>.
    /// </summary>
    public static bool HasDuration(int resultType) => resultType is not (StartProcess or EdUserAction);

    /// <summary>Default selection — the modal log opens on all of these.</summary>
    public static IReadOnlyList<int> Defaults { get; } =
        [Debug, Notification, StartProcess, EndProcess, StartUploadNow, RefreshEnd, EdUserAction, EwUserAction];

    /// <summary>User-action result types.</summary>
    public static IReadOnlyList<int> UserActions { get; } = [EdUserAction, EwUserAction, AiUserAction];

    /// <summary>Human-readable labels.</summary>
    public static IReadOnlyDictionary<int, string> Names { get; } = new Dictionary<int, string>
    {
        { 0, "0 - Debug notification level" },
        { 1, "1 - Notification" },
        { 2, "2 - Start process" },
        { 3, "3 - End process" },
        { 4, "4 - Start upload now" },
        { 5, "5 - Refresh End" },
        { 20, "20 - Run now" },
        { 30, "30 - Run command" },
        { 40, "40 - Internal notification" },
        { 50, "50 - Error internal notification" },
        { 99, "99 - Debug notification" },
        { 100, "100 - ED User action" },
        { 101, "101 - EW User action" },
        { 102, "102 - AI User action" },
        { 300, "300 - Remote" },
        { 5001, "5001 - Agent run" },
    };
}
