using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalneLix.Updates;

/// <summary>
/// Checks the manifest, downloads and hash-checks the installer, then starts it. Disposes the
/// HttpClient only if it created it.
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string ManifestUrl = "https://updates.example/_functions/evdeVoUpdate";

    private readonly HttpClient _httpClient;
    private readonly bool _ownsClient;

    public UpdateService(HttpClient? httpClient = null)
    {
        // A caller-supplied client stays owned by the caller, so Dispose must not close it.
        _ownsClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        // Added to the default headers, so a shared client passed in is changed for all its other
        // users too.
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EvdeVo/1.0.8");
    }

    public Version CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>
    /// Never throws: every failure, cancellation included, becomes a Failed result with a
    /// user-facing message.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);

            if (manifest is null)
                return UpdateCheckResult.Failed(CurrentVersion, "El servidor devolvió una respuesta vacía.");

            if (!ValidateManifest(manifest, out var manifestError))
                return UpdateCheckResult.Failed(CurrentVersion, manifestError);

            // Cannot throw here because ValidateManifest already proved the version parses.
            var latest = Version.Parse(manifest.Version);
            // Equal or older versions count as up to date, so a rollback manifest never offers a
            // downgrade.
            return latest > CurrentVersion
                ? UpdateCheckResult.Available(CurrentVersion, manifest)
                : UpdateCheckResult.UpToDate(CurrentVersion, manifest);
        }
        catch (HttpRequestException)
        {
            return UpdateCheckResult.Failed(CurrentVersion, "No fue posible conectar con el servidor de actualizaciones.");
        }
        catch (TaskCanceledException)
        {
            // HttpClient timeouts also surface as TaskCanceledException; the token tells a user
            // cancel apart from a timeout.
            return UpdateCheckResult.Failed(
                CurrentVersion,
                cancellationToken.IsCancellationRequested
                    ? "La comprobación de actualizaciones fue cancelada."
                    : "La conexión con el servidor tardó demasiado.");
        }
        catch
        {
            return UpdateCheckResult.Failed(CurrentVersion, "No fue posible comprobar actualizaciones en este momento.");
        }
    }

    /// <summary>
    /// Returns the path of the written installer. Unlike CheckAsync this throws on invalid
    /// manifests, HTTP errors and cancellation. It does not verify the hash; callers must run
    /// VerifySha256Async before LaunchInstaller.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(
        UpdateManifest manifest,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validated again because the manifest may have been changed or built by the caller after
        // CheckAsync.
        if (!ValidateManifest(manifest, out var error))
            throw new InvalidOperationException(error);

        using var response = await _httpClient.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;
        progress?.Report(new UpdateDownloadProgress(0, totalBytes));

        // Separators are replaced so the version cannot add extra folders to the path.
        var safeVersion = manifest.Version.Replace(Path.DirectorySeparatorChar, '-').Replace(Path.AltDirectorySeparatorChar, '-');
        var directory = Path.Combine(Path.GetTempPath(), "Northwind Studio", "MC Translator", "Updates", safeVersion);
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, $"MC Translator Setup {manifest.Version}.exe");

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create overwrites a partial file left by an earlier attempt of the same
        // version.
        await using var destinationStream = new FileStream(
            destination,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true);

        var buffer = new byte[81920];
        long totalRead = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0) break;
            await destinationStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalRead += read;

            // With no known size, only the first and last reports are sent.
            if (totalBytes is not > 0)
                continue;

            progress?.Report(new UpdateDownloadProgress(totalRead, totalBytes));
        }

        await destinationStream.FlushAsync(cancellationToken);
        // Final report, sent even when the size is unknown, so listeners always see the completed
        // byte count.
        progress?.Report(new UpdateDownloadProgress(totalRead, totalBytes));
        return destination;
    }

    public static async Task<bool> VerifySha256Async(
        string filePath,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        // An empty expected hash fails verification instead of matching anything.
        if (string.IsNullOrWhiteSpace(expectedSha256))
            return false;

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream, cancellationToken);
        var actual = Convert.ToHexString(hash);
        // Normalized the same way ValidateManifest does, so formatting accepted there also
        // compares equal here.
        var expected = expectedSha256.Replace(" ", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    public static void LaunchInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
            throw new FileNotFoundException("No se encontró el instalador descargado.", installerPath);

        // UseShellExecute lets Windows handle the executable, including any elevation prompt the
        // installer requests.
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath) ?? Environment.CurrentDirectory
        });
    }

    private static bool ValidateManifest(UpdateManifest manifest, out string error)
    {
        error = string.Empty;

        if (!Version.TryParse(manifest.Version, out _))
        {
            error = "El manifiesto contiene una versión inválida.";
            return false;
        }

        // Only absolute HTTPS URLs are accepted for the installer download.
        if (string.IsNullOrWhiteSpace(manifest.InstallerUrl) || !Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            error = "La URL del instalador no es válida o no usa HTTPS.";
            return false;
        }

        var sha = manifest.Sha256.Replace(" ", string.Empty).Replace("-", string.Empty).Trim();
        // 64 hex characters equals 32 bytes, the SHA-256 digest length.
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            error = "El SHA-256 del manifiesto no es válido.";
            return false;
        }

        return true;
    }

    public void Dispose()
    {
        if (_ownsClient)
            _httpClient.Dispose();
    }
}
