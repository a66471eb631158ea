/*
 * Runs the client update path against WebServer, whose BaseUrl the constructor writes into
 * BELDEVEX_HTTP_BASE so that the ClientUpdateUrls addresses resolve to it. Dispose clears that
 * variable first and then disposes the server and the engine. One test follows the manifest check,
 * the change list, the download with progress, the SHA-256 check and the extraction. The other
 * checks that an older version or a truncated manifest yields no package.
 */
using BeldeVex.Stubs;
using BeldeVex.Update;

namespace BeldeVex.Tests;

/// <summary>The client update against the stand-in web server, reached through BELDEVEX_HTTP_BASE (the login news: LoginStoresTests).</summary>
[Collection("engine")]
public sealed class LoginServicesTests : IDisposable
{
    private const int LocalVersion = 0x05000006;
    private readonly Engine _engine = new();
    private readonly WebServer _web = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test sets the variable to its own
    /// server's address.
    /// </summary>
    public LoginServicesTests() => Environment.SetEnvironmentVariable("BELDEVEX_HTTP_BASE", _web.BaseUrl);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BELDEVEX_HTTP_BASE", null);
        _web.Dispose();
        _engine.Dispose();
    }

    [Fact]
    public async Task Update_check_finds_the_newer_package_and_its_download_is_verified_by_sha256()
    {
        ClientUpdatePackage package = await ClientUpdateChecker.TryFindNewerAsync(ClientUpdateUrls.Manifest("en"), "linux", LocalVersion);
        Assert.Equal(("5.0.0.7", _web.PackageFileName), (package.VersionText, package.FileName));
        string changes = await ClientUpdateChecker.TryDownloadChangeListAsync(ClientUpdateUrls.ChangeList("en"));
        Assert.Equal("Version 5.0.0.7", ClientUpdateChangeList.TryParse(changes).VersionTitle);

        string workRoot = ClientUpdateInstaller.PrepareWorkRoot();
        string archive = Path.Combine(workRoot, package.FileName);
        var progress = new LastProgress();
        await ClientUpdateTransfer.DownloadAsync(ClientUpdateUrls.Package("en", package.FileName), archive, progress, default);
        // The last report carries the package length as both values, so the download reported
        // itself complete.
        Assert.Equal(new ClientUpdateProgress(_web.Package.Length, _web.Package.Length), progress.Value);
        Assert.True(ClientUpdateTransfer.Sha256Matches(archive, package.Sha256Hex));

        string staging = Path.Combine(workRoot, "staging");
        ClientUpdateInstaller.ExtractArchive(archive, staging);
        Assert.Equal("5.0.0.7", File.ReadAllText(Path.Combine(staging, "version.txt")));

        // One appended byte changes the file's digest, so the same expected hash no longer
        // matches.
        File.AppendAllText(archive, "x");
        Assert.False(ClientUpdateTransfer.Sha256Matches(archive, package.Sha256Hex));
    }

    [Fact]
    public async Task An_older_or_malformed_manifest_means_no_update()
    {
        _web.UpdateVersion = "5.0.0.5";
        Assert.Null(await ClientUpdateChecker.TryFindNewerAsync(ClientUpdateUrls.Manifest("ru"), "windows", LocalVersion));

        // The JSON is cut off inside "packages", and TryReadNewer returns null for it instead of
        // throwing.
        Assert.Null(ClientUpdateManifest.TryReadNewer("""{"version":"5.0.0.7","packages":""", "windows", LocalVersion));
    }

    /// <summary>
    /// Keeps only the latest report, because each Report overwrites Value.
    /// </summary>
    private sealed class LastProgress : IProgress<ClientUpdateProgress>
    {
        public ClientUpdateProgress Value { get; private set; }
        public void Report(ClientUpdateProgress value) => Value = value;
    }
}
