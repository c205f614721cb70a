/*
 * Installs and checks game builds under a root folder, with each build in its own versions
 * subfolder. Verify compares a build folder exactly with the release manifest: the same set of
 * files, their sizes and SHA-256 hashes, and a handoff JSON whose protocol and handoff numbers
 * match. Install holds an exclusive lock file and returns early if the build already verifies.
 * Otherwise it downloads the archive into a unique staging folder, checks its hash, unpacks it
 * through Extract, swaps the result into place, verifies again and then rewrites active.json.
 * Staging is deleted in a finally block whether installation succeeds or fails.
 */
using System.Text.Json;
using System.IO.Compression;

namespace Dallelia.Launcher;

public sealed class GameInstall(string root)
{
    public string Root { get; } = Path.GetFullPath(root);
    public string DirectoryFor(Release release) => ReleaseRules.Under(Root, $"versions/{release.buildId}");

    /// <summary>
    /// Returns false for a missing folder, an extra or missing file, or a size, hash or
    /// compatibility mismatch, but throws when it meets a reparse point.
    /// </summary>
    public async Task<bool> Verify(Release release, CancellationToken cancellation)
    {
        ReleaseRules.Validate(release);
        var directory = DirectoryFor(release);
        if (Directory.Exists(directory) == false) return false;
        // Each file found on disk is removed from this set, so an unlisted file fails at once and
        // any names left over are files missing from disk.
        HashSet<string> allowed = release.files.Select(f => f.path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Stack<string> pending = [];
        pending.Push(directory);
        while (pending.TryPop(out var current))
        {
            cancellation.ThrowIfCancellationRequested();
            foreach (var path in Directory.EnumerateFileSystemEntries(current))
            {
                cancellation.ThrowIfCancellationRequested();
                // Backslashes become slashes so Windows paths match the manifest's forward-slash
                // paths, e.g. "Data\a.bin" becomes "Data/a.bin".
                var relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
                ReleaseRules.Under(directory, relative);
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Kontrola instalace nesmí procházet odkazy na jiné složky.");
                if (attributes.HasFlag(FileAttributes.Directory)) pending.Push(path);
                else if (allowed.Remove(relative) == false) return false;
            }
        }
        if (allowed.Count != 0) return false;
        foreach (var file in release.files)
        {
            var path = ReleaseRules.Under(directory, file.path);
            // The length check is cheap and skips hashing a file whose size already differs.
            if (new FileInfo(path).Length != file.bytes || await ReleaseRules.FileHash(path, cancellation) != file.sha256) return false;
        }
        var compatibility = JsonSerializer.Deserialize<Compatibility>(await File.ReadAllTextAsync(ReleaseRules.Under(directory, "Dallelia_Data/StreamingAssets/launcher-handoff.json"), cancellation));
        // A JSON null deserializes to null here, so the comparison is false.
        return compatibility?.protocol == release.protocol && compatibility.handoff == release.handoff;
    }

    public async Task Install(
        LauncherClient client, Release release, IProgress<(string, double)>? progress, CancellationToken cancellation)
    {
        ReleaseRules.Validate(release);
        Directory.CreateDirectory(Root); ReleaseRules.Under(Root, "versions/guard");
        // Globální zámek chrání aktivní ukazatel i citlivé operace s cizími adresáři proti dvěma instalátorům.
        await using var installLock = new FileStream(
            ReleaseRules.Under(Root, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // An already verified build downloads nothing and leaves active.json unchanged.
        if (await Verify(release, cancellation)) return;
        var staging = ReleaseRules.Under(Root, "staging/" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        var zip = Path.Combine(staging, "download.zip"); var unpacked = Path.Combine(staging, "game");
        try
        {
            // Free space must cover the archive, the unpacked files and 256 MiB spare; e.g. a 1
            // GiB archive plus 2 GiB of files needs 3.25 GiB. Because of checked, an overflowing
            // sum throws OverflowException.
            var required = checked(release.archiveBytes + release.files.Sum(f => f.bytes) + 256L * 1024 * 1024);
            if (new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace < required) throw new IOException("Na disku není dost místa pro bezpečnou aktualizaci.");
            // Download progress is scaled to the range 0–0.65 of the overall bar; extraction then
            // reports 0.70 and completion reports 1.
            await client.Download(release, zip, new Progress<double>(p =>
                progress?.Report(("Stahuji ověřené vydání", p * 0.65))), cancellation);
            if (await ReleaseRules.FileHash(zip, cancellation) != release.archiveSha256) throw new InvalidDataException("Kontrolní součet balíčku nesouhlasí.");
            progress?.Report(("Rozbaluji a ověřuji všechny soubory", 0.70));
            await Extract(zip, unpacked, release, cancellation);
            var final = DirectoryFor(release);
            // Atomické přesunutí nemůže na stejném svazku smíchat částečnou a celou instalaci.
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // A folder here already failed verification, so it is moved to a unique quarantine
            // folder rather than deleted, which frees the name for the move.
            if (Directory.Exists(final))
            {
                var quarantine = ReleaseRules.Under(Root, $"quarantine/{release.buildId}-{Guid.NewGuid():N}");
                Directory.CreateDirectory(Path.GetDirectoryName(quarantine)!);
                Directory.Move(final, quarantine);
            }
            Directory.Move(unpacked, final);
            if (await Verify(release, cancellation) == false) throw new InvalidDataException("Finální kontrola instalace selhala.");
            var pointer = ReleaseRules.Under(Root, "active.json");
            var temporary = ReleaseRules.Under(Root, "active.json.tmp");
            // The pointer goes to a temporary file first and is then moved over active.json, so
            // the pointer is not left half-written.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(
                new { version = release.version, buildId = release.buildId }), cancellation);
            File.Move(temporary, pointer, true);
            progress?.Report(("Instalace ověřena", 1));
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    public static async Task Extract(string archive, string target, Release release, CancellationToken cancellation)
    {
        ReleaseRules.Validate(release);
        // Keys match case-insensitively, but the entry check then demands exact case, so an entry
        // differing only in case is rejected rather than skipped.
        Dictionary<string, PayloadFile> expected = release.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
        using var zip = ZipFile.OpenRead(archive);
        foreach (var entry in zip.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            // Directory entries are only path-checked; folders are created as files need them.
            if (entry.FullName.EndsWith('/')) { ReleaseRules.ValidatePath(entry.FullName.TrimEnd('/')); continue; }
            var destination = ReleaseRules.Under(target, entry.FullName);
            // Removing the matched key makes a duplicate entry fail its lookup and throw. The
            // upper 16 bits hold Unix mode bits, where 0xA000 marks a symlink; the lower bits hold
            // Windows attributes.
            if (expected.Remove(entry.FullName, out var file) == false || entry.FullName != file.path || entry.Length != file.bytes
                || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || ((FileAttributes)entry.ExternalAttributes).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("ZIP obsahuje nečekaný soubor, odkaz nebo nesprávnou velikost.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var input = entry.Open())
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                var buffer = new byte[128 * 1024]; long written = 0; int n;
                while ((n = await input.ReadAsync(buffer, cancellation)) > 0)
                {
                    // Bytes are counted while streaming, so an entry that expands beyond its
                    // declared size stops before any extra bytes are written.
                    written += n; if (written > file.bytes) throw new InvalidDataException("ZIP překročil délku souboru.");
                    await output.WriteAsync(buffer.AsMemory(0, n), cancellation);
                }
                if (written != file.bytes) throw new InvalidDataException("Soubor v ZIP je neúplný.");
            }
            if (await ReleaseRules.FileHash(destination, cancellation) != file.sha256) throw new InvalidDataException("Soubor má nesprávný kontrolní součet.");
        }
        // Any keys left over are manifest files that the archive lacked.
        if (expected.Count != 0) throw new InvalidDataException("ZIP neobsahuje všechny soubory.");
    }

    private sealed record Compatibility(int protocol, int handoff);
}
