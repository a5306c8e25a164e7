using System.Security.Cryptography;

namespace SelvaFen.Core.Updates;

/// <summary>Fetches a release's installer and checks it against the manifest's SHA-256.</summary>
public static class UpdateDownloader
{
    private const int BufferSize = 81920;

    /// <summary>
    /// Downloads the installer into <paramref name="folder"/>, reporting the share done (0..1), and
    /// returns its path once its SHA-256 matches the manifest's. A download that fails or does not
    /// match leaves no installer behind.
    /// </summary>
    /// <param name="useApiMirror">Asks for a second route through an API host. This program's
    /// channel has one route, the manifest's <see cref="UpdateManifest.Url"/>, which both take.</param>
    public static async Task<string> DownloadAsync(UpdateManifest manifest, string folder, IProgress<double> progress,
        CancellationToken ct, bool useApiMirror)
    {
        var address = UpdateManifest.HttpUri(manifest.Url);
        Directory.CreateDirectory(folder);
        var installer = Path.Combine(folder, $"SelvaFen-{manifest.Version}-setup.exe");
        // The body goes to ".part" and takes the installer's name only after the hash matches.
        var partial = installer + ".part";
        progress.Report(0);
        try
        {
            byte[] hash;
            // ResponseHeadersRead streams the body in chunks instead of buffering it whole.
            using (var response = await UpdateChecker.Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!response.IsSuccessStatusCode)
                    throw new UpdateException(UpdateProblem.Download, $"The installer was refused: {(int)response.StatusCode} {response.ReasonPhrase}");
                var length = response.Content.Headers.ContentLength;
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[BufferSize];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // Without a Content-Length, progress stays at 0 until the end. Math.Min keeps
                    // a longer body from reporting over 1.
                    if (length > 0) progress.Report(Math.Min(1, (double)done / length.Value));
                }
                // A body shorter or longer than its stated length fails before hashing finishes.
                if (length is { } expected && done != expected)
                    throw new UpdateException(UpdateProblem.Download, $"The installer stopped at {done} of {expected} bytes.");
                hash = sha.GetHashAndReset();
            }

            // Convert.ToHexString gives uppercase, so the comparison ignores case and lowercase
            // manifest hashes still match.
            if (!Convert.ToHexString(hash).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(UpdateProblem.Signature, "The installer does not match the release's SHA-256.");
            // Overwrites an installer of the same version left by an earlier download.
            File.Move(partial, installer, true);
            progress.Report(1);
            return installer;
        }
        catch (HttpRequestException ex)
        {
            // No status code means no response arrived, which counts as Network. A status code
            // means the server answered, which counts as Download.
            throw new UpdateException(ex.StatusCode is null ? UpdateProblem.Network : UpdateProblem.Download, ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException(UpdateProblem.Network, "The update server did not answer in time.", ex);
        }
        finally
        {
            // Runs on success too, where ".part" has already been moved away; File.Delete does not
            // throw for a missing file.
            File.Delete(partial);
        }
    }
}
