using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Edge.Hosting;
using VelleTia.Edge.Identity;
using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Updating;

/// <summary>
/// Downloads and verifies an update the orchestrator announced, and stages it.
///
/// Staging creates a brand-new version directory and touches NOTHING of the one running: the
/// launcher starts the staged version once this process has exited. Every version already known
/// is kept in the marker's history.
///
/// Integrity is checked twice: the announced sha256 against the downloaded bytes, and the
/// Authenticode signature of the staged executable before the marker ever points at the version.
/// </summary>
public sealed class UpdateStager
{
    /// <summary>Client name for the downloads.</summary>
    public const string HttpClientName = "agent-update";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AgentInstallLayout _layout;
    private readonly UpdateMarkerStore _markers;
    private readonly UpdateDownloadPolicy _downloads;
    private readonly IAgentTokenProvider _tokens;
    private readonly string _temporaryDirectory;
    private readonly ILogger<UpdateStager> _logger;
    private readonly AuthenticodePolicy _authenticode;

    public UpdateStager(
        IHttpClientFactory httpClientFactory,
        AgentInstallLayout layout,
        UpdateMarkerStore markers,
        UpdateDownloadPolicy downloads,
        IAgentTokenProvider tokens,
        string temporaryDirectory,
        ILogger<UpdateStager> logger,
        AuthenticodePolicy authenticode)
    {
        _httpClientFactory = httpClientFactory;
        _layout = layout;
        _markers = markers;
        _downloads = downloads;
        _tokens = tokens;
        _temporaryDirectory = temporaryDirectory;
        _logger = logger;
        _authenticode = authenticode;
    }

    /// <summary>
    /// Ensures <paramref name="update"/> is in its own version directory and registers it as pending.
    /// </summary>
    /// <returns>
    /// <c>true</c> when the version was downloaded and staged now; <c>false</c> when it was already
    /// in its directory (at boot, for instance) and was only registered as pending.
    /// </returns>
    /// <exception cref="HttpRequestException">The download failed.</exception>
    /// <exception cref="UpdateVerificationException">The download does not match what was announced.</exception>
    public async Task<bool> StageAsync(AgentUpdate update, string? runningVersion, CancellationToken cancellationToken)
    {
        // The version name becomes a directory name under the versions folder, so it is rejected
        // before any path is built from it.
        if (!AgentInstallLayout.IsValidVersionName(update.Version))
            throw new UpdateVerificationException($"The server assigned '{update.Version}', which is not a valid version name.");

        var marker = _markers.Read();

        // Seen again after a restart: a version the marker's history knows and whose executable is
        // still in its directory only has to end up registered as pending, not downloaded again.
        var inHistory = AgentVersions.Find(marker.History, update.Version);
        // Being in the history is not enough: the directory may have been deleted since, in which
        // case the version is downloaded again.
        if (inHistory != null && File.Exists(_layout.AgentExecutable(inHistory)))
        {
            MarkPending(marker, inHistory, runningVersion);

            _logger.LogInformation(
                "Version {Version} is already in {Directory}; pointing the marker to it instead of downloading it again.",
                inHistory, _layout.VersionDirectory(inHistory));

            return false;
        }

        Directory.CreateDirectory(_temporaryDirectory);

        // The random suffix keeps two downloads of the same version from sharing a file, and the
        // prefix lets leftovers be recognised as this product's.
        var downloadFile = Path.Combine(
            _temporaryDirectory, $"{_layout.Product.TemporaryFilePrefix}-{update.Version}-{Guid.NewGuid():N}.zip");
        // The staging directory sits inside the versions folder so the final Directory.Move stays
        // on one volume. Its dot prefix keeps it apart from a valid version name.
        var work = Path.Combine(_layout.Versions, $".staging-{Guid.NewGuid():N}");

        try
        {
            var sha256 = await DownloadAsync(update, downloadFile, cancellationToken).ConfigureAwait(false);

            // Hex case differs between producers, so the comparison ignores it; the archive is not
            // extracted until the hash matches.
            if (!string.Equals(sha256, update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateVerificationException(
                    $"Downloaded version {update.Version} hashes to {sha256}, " +
                    $"but the server announced {update.Sha256}.");

            ExtractInto(downloadFile, work);
            // The signature is checked before the move, so a version directory only ever holds an
            // executable that passed Authenticode.
            _authenticode.Enforce(Path.Combine(work, _layout.ExecutableName), update.Version);

            var target = _layout.VersionDirectory(update.Version);

            // A directory left behind for this version is replaced by the one verified above.
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);

            // The move comes before MarkPending: the marker never names a directory that is not
            // yet in place.
            Directory.Move(work, target);
            MarkPending(marker, update.Version, runningVersion);

            _logger.LogInformation(
                "Version {Version} staged in {Directory}; the launcher starts it once this process exits.",
                update.Version, target);

            return true;
        }
        finally
        {
            // Both cleanups run on success and failure alike. After a successful move the staging
            // path no longer exists, and TryDeleteDirectory skips it.
            TryDelete(downloadFile);
            TryDeleteDirectory(work);
        }
    }

    /// <summary>Registers <paramref name="version"/> as pending, keeping every version known so far.</summary>
    private void MarkPending(UpdateMarker marker, string version, string? runningVersion)
    {
        var comparer = AgentVersionStore.NameComparer;
        // Order sets precedence: the new version first, then the running one, then older history,
        // with duplicates dropped under the store's name comparer. For example, version "b",
        // running "a" and history ["a","x"] give ["b","a","x"]. A null runningVersion is passed
        // through to Distinct as it stands.
        var history = (IReadOnlyList<string>)new[] { version, runningVersion }
            .Concat(marker.History)
            .Distinct(comparer!)
            .ToList();

        // Writing a fresh marker resets the attempts and the last failure, so an
        // earlier failure does not carry over to the newly pending version.
        _markers.Write(new UpdateMarker(
            version,
            UpdateState.Pending,
            runningVersion,
            Attempts: 0,
            FailedVersion: null,
            FailureReason: null,
            History: history));
    }

    private async Task<string> DownloadAsync(AgentUpdate update, string downloadFile, CancellationToken cancellationToken)
    {
        // Checked before the bearer token is attached to anything.
        var downloadUri = _downloads.Authorize(update.Url);

        var token = await _tokens.GetAsync(cancellationToken).ConfigureAwait(false);
        var client = _httpClientFactory.CreateClient(HttpClientName);

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Jwt);

        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
        // first.
        using var response = await client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // The hash is computed while the bytes are written: the archive is read from the network
        // exactly once, and the verification costs no second pass over the disk.
        using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var destination = new FileStream(downloadFile, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Only the bytes actually read are hashed, so a short final chunk leaves no stale
            // buffer data in the digest.
            hash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        // Lower-case hex, compared to the announced value without regard to case.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Extracts a downloaded package at the root of <paramref name="work"/>.
    ///
    /// Windows has no POSIX mode, so on Unix the executable's permission is restored explicitly —
    /// which also covers an archive built on Windows that does not carry it.
    /// </summary>
    private void ExtractInto(string downloadFile, string work)
    {
        Directory.CreateDirectory(work);
        ZipFile.ExtractToDirectory(downloadFile, work);

        var executable = Path.Combine(work, _layout.ExecutableName);

        // Checked after extraction: an archive whose executable is nested in a subfolder is
        // refused here, because the launcher looks for it at the root.
        if (!File.Exists(executable))
            throw new UpdateVerificationException(
                $"The downloaded package has no {Path.GetFileName(executable)} at its root.");

        if (OperatingSystem.IsWindows())
            return;

        // The result is mode 0755: the owner can write, and everyone can read and execute.
        File.SetUnixFileMode(executable,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    private void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not delete the staging folder {Directory}.", directory);
        }
    }

    private void TryDelete(string file)
    {
        try
        {
            // File.Delete does not throw when the file is missing, so a download that never
            // started needs no existence check.
            File.Delete(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not delete the update download {File}.", file);
        }
    }
}

/// <summary>The downloaded archive did not match what the server announced for it.</summary>
public sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string message) : base(message) { }
}
