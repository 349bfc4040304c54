/*
 * Downloads one package into its own folder of the session directory, reporting progress as the
 * bytes arrive, then checks the file's SHA-256 when the package carries one. A transport error or a
 * non-success status becomes DownloadFailedException, a wrong digest HashMismatchException.
 */
using System.Security.Cryptography;

namespace Melmevo.AutoUpdate.Acquisition;

using Domain;

/// <summary>Fetches package files and checks their digest.</summary>
public sealed class PackageDownloader
{
    private readonly HttpClient _http;

    public PackageDownloader(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    /// <param name="target">Folder the file goes into; it is named after the last segment of the package URI.</param>
    public async Task<FileInfo> DownloadAsync(
        Package package,
        DirectoryInfo target,
        IProgress<UpdateEvent>? progress,
        CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(package.ArtifactUri.LocalPath);
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = package.Id;
        }

        target.Create();
        var file = new FileInfo(Path.Combine(target.FullName, fileName));
        try
        {
            using var response = await _http
                .GetAsync(package.ArtifactUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var sink = file.Create();
            var buffer = new byte[81920];
            long bytes = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await sink.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                bytes += read;
                progress?.Report(new UpdateEvent.DownloadProgress(package, bytes, total));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A cancelled token is the caller's cancellation; any other OperationCanceledException
            // here is HttpClient's timeout.
            throw new DownloadFailedException(package, $"Download of {package.Id} from {package.ArtifactUri} failed: {ex.Message}", ex);
        }

        file.Refresh();
        VerifyHash(package, file);
        return file;
    }

    /// <summary>Does nothing when the catalogue gave no digest; compares hex case-insensitively.</summary>
    public static void VerifyHash(Package package, FileInfo file)
    {
        if (package.Sha256 is null)
        {
            return;
        }

        using var stream = file.OpenRead();
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(actual, package.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new HashMismatchException(package, package.Sha256, actual);
        }
    }
}
