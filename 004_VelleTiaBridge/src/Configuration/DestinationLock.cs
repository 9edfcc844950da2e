namespace VelleTia.Bridge.Configuration;

/// <summary>
/// A service is the identity of one destination: its host and port never change. Both the command
/// line and the local pipe refuse such an edit with this message.
/// </summary>
public static class DestinationLock
{
    public static string Message(string name, string host, int port) =>
        $"The destination of service '{name}' ({host}:{port}) cannot change: a service is the identity of one destination. "
        + "Add a new service for the new destination (and remove this one if it is no longer needed).";
}
