/*
 * Fetches the release description from the server and streams that release's build archive into a
 * new file, reporting progress as a fraction. Download checks the streamed byte count against the
 * release's archiveBytes.
 */
using System.Net.Http.Json;

namespace Dallelia.Launcher;

public sealed class LauncherClient(HttpClient http)
{
    /// <summary>
    /// A JSON body of null becomes an InvalidDataException, so callers never get a null release.
    /// </summary>
    public async Task<Release> Latest(CancellationToken cancellation) =>
        await http.GetFromJsonAsync<Release>("release.json", cancellation) ?? throw new InvalidDataException("Server nevrátil popis vydání.");

    public async Task Download(Release release, string path, IProgress<double> progress, CancellationToken cancellation)
    {
        using var response = await http.GetAsync($"builds/{release.buildId}.zip", HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        // FileMode.CreateNew throws if the target already exists, so an earlier download is never
        // overwritten.
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
        var buffer = new byte[128 * 1024]; long written = 0; int n;
        while ((n = await input.ReadAsync(buffer, cancellation)) > 0)
        {
            // The count is checked before the chunk is written, so a stream longer than
            // archiveBytes fails without writing the excess chunk. If archiveBytes is 0, any byte
            // throws here before the division below.
            written += n; if (written > release.archiveBytes) throw new InvalidDataException("Balíček je delší, než vydání uvádí.");
            await output.WriteAsync(buffer.AsMemory(0, n), cancellation);
            progress.Report((double)written / release.archiveBytes);
        }
        // A short stream can only be detected after it ends.
        if (written != release.archiveBytes) throw new InvalidDataException("Balíček je kratší, než vydání uvádí.");
    }
}
