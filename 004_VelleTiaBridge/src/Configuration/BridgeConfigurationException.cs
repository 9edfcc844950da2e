namespace VelleTia.Bridge.Configuration;

/// <summary><c>bridge.json</c> cannot be read, or a configuration is not valid to write.</summary>
public sealed class BridgeConfigurationException(string message, Exception? inner = null) : Exception(message, inner);
