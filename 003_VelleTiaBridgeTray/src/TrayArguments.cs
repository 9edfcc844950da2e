using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// The tray's command line: <c>--control ADDRESS</c> (the service's endpoint, the platform default
/// otherwise), <c>--open</c> (show the window at start), <c>--configure</c> (be only the window), and the
/// elevated child's <c>--action NAME [--service GUID] [--server URL]</c>. Unknown words are ignored.
/// </summary>
internal sealed record TrayArguments(
    IpcEndpoint Endpoint,
    bool Configure = false,
    bool Open = false,
    ElevatedAction? Action = null)
{
    public static TrayArguments Parse(IReadOnlyList<string> args)
    {
        string? control = null, action = null, service = null, server = null;
        bool configure = false, open = false;
        for (var i = 0; i < args.Count; i++)
        {
            // An option that takes a value reads the next word; at the end of the line it stays unset.
            string? Value() => i + 1 < args.Count ? args[++i] : null;
            switch (args[i])
            {
                case "--control": control = Value(); break;
                case "--configure": configure = true; break;
                case "--open": open = true; break;
                case "--action": action = Value(); break;
                case "--service": service = Value(); break;
                case "--server": server = Value(); break;
            }
        }
        return new TrayArguments(IpcEndpoint.Resolve(control), configure, open, ElevatedAction.Parse(action, service, server));
    }

    /// <summary>
    /// The command line of the elevated window: the same endpoint, and the action it carries out when it
    /// starts.
    /// </summary>
    public IEnumerable<string> ForElevatedWindow(ElevatedAction? action) =>
        ["--configure", .. ForEndpoint(), .. action?.ToArguments() ?? []];

    /// <summary>
    /// <c>--control ADDRESS</c> for an endpoint given on the command line; nothing for the default, which
    /// the started copy resolves the same way.
    /// </summary>
    public IEnumerable<string> ForEndpoint() => Endpoint.IsDefault ? [] : ["--control", Endpoint.Address];
}
