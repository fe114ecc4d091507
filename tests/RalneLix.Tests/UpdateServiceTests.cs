using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using RalneLix.Updates;

namespace RalneLix.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// The hash is computed once from the same bytes the stub serves, so the manifest digest always
    /// matches the download.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
    private static readonly string InstallerSha256 = Convert.ToHexString(SHA256.HashData(Installer));

    /// <summary>
    /// Every URL other than the manifest URL gets the installer bytes, so the installer URL's host
    /// is never contacted.
    /// </summary>
    private static UpdateService Serving(object manifest) => new(new HttpClient(new StubHandler((request, _) =>
        request.RequestUri!.ToString() == UpdateService.ManifestUrl
            ? StubHandler.Json(JsonSerializer.Serialize(manifest))
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) })));

    [Fact]
    public async Task An_available_update_is_downloaded_with_progress_and_verified()
    {
        using var service = Serving(new { version = "99.0.0", mandatory = true, installerUrl = "https://updates.example/setup.exe", sha256 = InstallerSha256, releaseNotes = new[] { "Mejoras" } });
        var reports = new List<UpdateDownloadProgress>();

        var check = await service.CheckAsync();
        var path = await service.DownloadInstallerAsync(check.Manifest!, new SynchronousProgress(reports.Add));

        Assert.True(check.UpdateAvailable);
        Assert.Equal(new Version(99, 0, 0), check.LatestVersion);
        Assert.Equal(0, reports[0].Percentage);
        Assert.Equal(100, reports[^1].Percentage);
        // The manifest holds upper-case hex and the check uses lower case, so the digest
        // comparison ignores case.
        Assert.True(await UpdateService.VerifySha256Async(path, InstallerSha256.ToLowerInvariant()));
        // A well-formed 64-digit digest that differs from the file's must fail.
        Assert.False(await UpdateService.VerifySha256Async(path, new string('0', 64)));
    }

    [Theory]
    [InlineData("latest", "https://updates.example/setup.exe", true, "El manifiesto contiene una versión inválida.")]
    [InlineData("99.0.0", "http://updates.example/setup.exe", true, "La URL del instalador no es válida o no usa HTTPS.")]
    [InlineData("99.0.0", "https://updates.example/setup.exe", false, "El SHA-256 del manifiesto no es válido.")]
    public async Task An_invalid_manifest_fails_the_check(string version, string installerUrl, bool validDigest, string error)
    {
        // "abc" is not a 64-digit hex digest and is rejected at check time, before any download.
        using var service = Serving(new { version, installerUrl, sha256 = validDigest ? InstallerSha256 : "abc" });

        var check = await service.CheckAsync();

        // An invalid manifest is reported through the result as failure with a Spanish message,
        // not thrown.
        Assert.Equal((false, false, error), (check.Success, check.UpdateAvailable, check.ErrorMessage));
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the thread pool; this one records each report as it is made.
    /// </summary>
    private sealed class SynchronousProgress(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        /// <summary>
        /// Reporting inline means every report is already in the list, in order, when the
        /// download's await returns.
        /// </summary>
        public void Report(UpdateDownloadProgress value) => report(value);
    }
}
