namespace VelleTia.Bridge.Configuration;

/// <summary>The Bridge's current configuration, and notice when it changes.</summary>
public interface IBridgeConfigurationSource
{
    /// <summary>The configuration in effect.</summary>
    BridgeConfiguration? Current { get; }

    /// <summary>Raised with the new configuration when it changes.</summary>
    event Action<BridgeConfiguration> Changed;
}
