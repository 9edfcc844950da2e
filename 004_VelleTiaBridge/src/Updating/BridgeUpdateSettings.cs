using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VelleTia.Edge.Updating;

namespace VelleTia.Bridge.Updating;

/// <summary>
/// <para>
/// The bootstrap file's <c>[Update]</c> section: the two update settings the Bridge reads from the
/// installer's configuration file.
/// </para>
/// <para>
/// <b>AllowUnsigned.</b> When on, an update whose executable is not signed by PelvoTor is still
/// installed. Off by default.
/// </para>
/// <para>
/// <b>AuthenticodeSigner.</b> The signer name that must match the signature on the update executable
/// when <see cref="AllowUnsigned"/> is off.
/// </para>
/// </summary>
public sealed class BridgeUpdateSettings
{
    public const string SectionName = "Update";

    public bool AllowUnsigned { get; init; }

    public string? AuthenticodeSigner { get; init; }

    /// <summary>
    /// Reads the bootstrap file if it exists; a missing file is every setting's default.
    /// </summary>
    public static BridgeUpdateSettings Read(string installerConfigurationFile)
    {
        // Checked up front so a missing file yields the defaults: AllowUnsigned off and no signer.
        if (!File.Exists(installerConfigurationFile))
            return new BridgeUpdateSettings();
        var section = new ConfigurationBuilder()
            .AddIniFile(installerConfigurationFile, optional: true, reloadOnChange: false)
            .Build()
            .GetSection(SectionName);
        return new BridgeUpdateSettings
        {
            AllowUnsigned = section.GetValue("AllowUnsigned", false),
            AuthenticodeSigner = section["AuthenticodeSigner"],
        };
    }

    /// <summary>The policy applied to every update this Bridge downloads.</summary>
    public AuthenticodePolicy ToPolicy(ILogger logger)
    {
        // Accepting unsigned updates is logged as a warning whenever the policy is built.
        if (AllowUnsigned)
            logger.LogWarning(
                "Update:AllowUnsigned is ON: this Bridge installs an update whose executable is not signed by PelvoTor. Nothing then stands between a compromised update server and code running as {Account} on this machine. Turn it off outside of a test machine.",
                Environment.UserName);

        // Warnings raised while building the policy go to the same logger, logged as a structured
        // Message.
        return AuthenticodePolicy.FromSettings(AllowUnsigned, AuthenticodeSigner, message => logger.LogWarning("{Message}", message));
    }
}
