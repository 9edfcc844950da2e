using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Updating;

/// <summary>Whether a file carries a valid Authenticode signature, and who signed it.</summary>
public sealed record AuthenticodeResult(bool Valid, string? Signer, string? Problem);

/// <summary>The built-in check: WinVerifyTrust with revocation off, on the file as it stands on disk.</summary>
/// <remarks>
/// Revocation checking is off because it needs network access to a certificate authority; the signature itself,
/// and the signer's name, are still checked. It leaves revocation unchecked, which is a compromise to be made
/// knowingly.
/// </remarks>
public sealed class WindowsAuthenticodeCheck : IAuthenticodeCheck
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// The action GUID WinVerifyTrust uses for the generic Authenticode check.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    public AuthenticodeResult Check(string file)
    {
        if (!OperatingSystem.IsWindows())
            return new AuthenticodeResult(false, null, "Authenticode is only checked on Windows.");

        // The signer is read even when verification fails, so the refusal message can say who
        // signed a file that did not pass.
        var status = Verify(file);
        var signer = SignerOf(file);
        return status == 0
            ? new AuthenticodeResult(true, signer, null)
            : new AuthenticodeResult(false, signer, $"WinVerifyTrust answered 0x{status:X8} ({Describe(status)})");
    }

    /// <summary>Who signed the file, read from its certificate.</summary>
    private static string? SignerOf(string file)
    {
        try
        {
            // Throws CryptographicException for an unsigned file; that becomes a null signer, not
            // an error.
            using var certificate = X509Certificate.CreateFromSignedFile(file);
            return certificate.Subject;
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>WinVerifyTrust answers with an HRESULT. The few worth naming get a name; the code
    /// itself is there for anything else.</summary>
    private static string Describe(uint status) => status switch
    {
        0x800B0100 => "no signature",
        0x800B0101 => "certificate expired or not yet valid",
        0x800B0109 => "the certificate chain does not end at a trusted root",
        0x80096010 => "the file was changed after it was signed",
        0x800B010C => "the certificate was revoked",
        0x800B0111 => "the signer is explicitly distrusted",
        _ => "not trusted",
    };

    private static uint Verify(string file)
    {
        // WinTrustData holds the file info by pointer, so it is marshalled into unmanaged memory
        // that must stay alive for the whole call.
        WinTrustFileInfo fileInfo = new()
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = file,
        };

        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pointer, fDeleteOld: false);

            WinTrustData data = new()
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,               // WTD_UI_NONE
                RevocationChecks = 0,       // WTD_REVOKE_NONE; revocation needs network access
                UnionChoice = 1,            // WTD_CHOICE_FILE
                FileInfo = pointer,
                StateAction = 0,            // WTD_STATEACTION_IGNORE
                ProvFlags = 0x00001000,     // WTD_CACHE_ONLY_URL_RETRIEVAL
            };

            var action = GenericVerifyV2;
            // A window handle of -1 means no window; with the UI off the check never waits on a
            // user.
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
        finally
        {
            // DestroyStructure frees the marshalled path string before the block itself is freed;
            // reversing them would read freed memory.
            Marshal.DestroyStructure<WinTrustFileInfo>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }
}

/// <summary>
/// The Authenticode rule for a staged version.
/// </summary>
/// <remarks>
/// While <see cref="Required"/>, a staged executable without a valid signature, or signed by someone other than
/// <see cref="ExpectedSigner"/>, is refused; otherwise the problem is only reported as a warning.
/// </remarks>
public sealed class AuthenticodePolicy
{
    private readonly IAuthenticodeCheck _check;
    private readonly Action<string> _warn;

    public AuthenticodePolicy(IAuthenticodeCheck check, bool required, string? expectedSigner, Action<string> warn)
    {
        _check = check;
        Required = required;
        // A blank signer becomes null, which accepts any signature that validates; a name is
        // trimmed before matching.
        ExpectedSigner = string.IsNullOrWhiteSpace(expectedSigner) ? null : expectedSigner.Trim();
        _warn = warn;
    }

    public const string DefaultSigner = "O=PelvoTor Corp";

    /// <summary>The production policy: the Windows check, required, and held to the signer the configuration
    /// names; <paramref name="allowUnsigned"/> turns the requirement off wholesale.</summary>
    public static AuthenticodePolicy FromSettings(bool allowUnsigned, string? signer, Action<string> warn)
        => new(new WindowsAuthenticodeCheck(), required: !allowUnsigned, expectedSigner: string.IsNullOrWhiteSpace(signer) ? DefaultSigner : signer, warn);

    public bool Required { get; }

    /// <summary>True when a version without a valid signature is accepted: not required, or not Windows, where
    /// there is no Authenticode to check.</summary>
    public bool AcceptsUnsigned => !Required || !OperatingSystem.IsWindows();

    /// <summary>The signer name a staged file must be signed by; null for any certificate rooted in the
    /// Windows trust store.</summary>
    public string? ExpectedSigner { get; }

    /// <summary><paramref name="executable"/> must carry a valid Authenticode signature while the policy is
    /// <see cref="Required"/>.</summary>
    public void Enforce(string executable, string version)
    {
        // Returns before the check on other platforms, so Required refuses nothing there.
        if (!OperatingSystem.IsWindows())
            return;

        var result = _check.Check(executable);
        string? problem;

        if (!result.Valid)
            problem = $"The agent executable of version {version} is not validly signed with Authenticode: {result.Problem}.";
        else if (ExpectedSigner is { } expected && !SignedBy(result.Signer, expected))
            problem = $"The agent executable of version {version} is signed by '{result.Signer}', not by '{expected}'.";
        else
            problem = null;

        if (problem is null)
            return;

        if (Required)
            throw new UpdateVerificationException(problem);

        _warn($"{problem} Accepted because Update:AllowUnsigned is on.");
    }

    /// <summary>Whether each part of <paramref name="expected"/> (such as O=PelvoTor Corp) is a whole part of
    /// the signer's subject, not text inside one; a plain name must be the whole value of a part.</summary>
    private static bool SignedBy(string? subject, string expected)
    {
        if (subject is null)
            return false;
        var parts = new X500DistinguishedName(subject).EnumerateRelativeDistinguishedNames()
            .Where(part => !part.HasMultipleElements).ToList();
        bool Has(string? type, string? value) => parts.Any(part => (type is null || part.GetSingleElementType().Value == type)
            && string.Equals(part.GetSingleElementValue(), value, StringComparison.OrdinalIgnoreCase));
        return expected.Contains('=')
            ? new X500DistinguishedName(expected).EnumerateRelativeDistinguishedNames()
                .All(part => !part.HasMultipleElements && Has(part.GetSingleElementType().Value, part.GetSingleElementValue()))
            : Has(null, expected);
    }
}

/// <summary>
/// Puts an agent version where the launcher starts it from when nothing else is there yet.
/// </summary>
/// <remarks>
/// The installer copy is copied into the versions folder, and the server decides the version again on the
/// first connection.
/// </remarks>
public sealed class BaselineSeeder(AgentInstallLayout layout, ILogger<BaselineSeeder> logger)
{
    /// <summary>The version assumed when a baseline has none.</summary>
    public const string UnknownBaselineVersion = "0.0.0-baseline";

    /// <summary>Puts the baseline where the launcher starts from, and returns the version it then started from.</summary>
    /// <returns>null when there is no baseline to put there.</returns>
    public string? Seed()
    {
        // No installer executable means nothing to restore; the caller gets null rather than an
        // empty version folder.
        if (!File.Exists(layout.BaselineExecutable))
            return null;

        var version = ReadBaselineVersion();
        var destination = layout.VersionDirectory(version);

        // Built beside the destination and renamed into place, so a half-copied tree is never a startable one.
        var staging = Path.Combine(layout.Versions, $".seed-{Guid.NewGuid():N}");

        try
        {
            // The baseline tree is copied file by file so the relative layout, with subfolders, is
            // kept in staging.
            Directory.CreateDirectory(staging);
            foreach (var file in Directory.EnumerateFiles(layout.Baseline, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(staging, Path.GetRelativePath(layout.Baseline, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }

            // An existing folder under the same name is replaced whole, since the copy cannot be
            // merged into it; Directory.Move fails on an existing target.
            if (Directory.Exists(destination))
                Directory.Delete(destination, recursive: true);

            Directory.Move(staging, destination);
            logger.LogWarning(
                "No usable agent version was left in {Versions}; version {Version} was restored from the installer copy in {Baseline}. The server assigns the version again on the next connection.",
                layout.Versions, version, layout.Baseline);
            return version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogError(ex, "Could not restore {Destination} from {Baseline}.", destination, layout.Baseline);
            // After a failure the staging folder is removed; if that also fails, it is left for
            // RemoveUnlisted, which does not protect it.
            TryDelete(staging);
            return null;
        }
    }

    /// <summary>The packaged version: what was written beside the copy when there was one, or the executable's
    /// own version resource, with a placeholder as the last resort.</summary>
    public string ReadBaselineVersion()
    {
        try
        {
            if (File.Exists(layout.BaselineVersionFile))
            {
                var written = File.ReadAllText(layout.BaselineVersionFile).Trim();
                if (AgentInstallLayout.IsValidVersionName(written))
                    return written;

                logger.LogError("{File} does not hold a valid version ('{Content}').", layout.BaselineVersionFile, written);
            }

            if (OperatingSystem.IsWindows())
            {
                var information = System.Diagnostics.FileVersionInfo.GetVersionInfo(layout.BaselineExecutable);

                // The product version may carry build metadata ('1.2.3+sha'); the version is also the name of a
                // directory, so it keeps the core and nothing else.
                var candidate = information.ProductVersion?.Split('+')[0].Trim();
                if (AgentInstallLayout.IsValidVersionName(candidate))
                    return candidate!;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogError(ex, "Could not read the version of the installer copy in {Baseline}.", layout.Baseline);
        }

        // Reached after an unreadable file, an invalid written version, or a missing product
        // version; seeding still goes ahead under the placeholder name.
        logger.LogError("The version of the installer copy in {Baseline} is unknown; seeding it as {Version}.",
            layout.Baseline, UnknownBaselineVersion);
        return UnknownBaselineVersion;
    }

    private void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not remove {Directory}.", directory);
        }
    }
}
