/*
 * Checks release descriptions and relative paths before they touch the disk, and hashes files.
 * ValidatePath checks a path's syntax. Under resolves a path below a root and refuses escapes and
 * linked folders. Validate checks every field, path and duplicate. FileHash produces the lowercase
 * hex format that IsHash accepts.
 */
using System.Security.Cryptography;

namespace Dallelia.Launcher;

public static class ReleaseRules
{
    public static void ValidatePath(string relative)
    {
        // Paths must use '/' only. Backslashes, colons, rooted paths and empty, '.' or '..'
        // segments fail, so "a//b", "a/" and "./a" are all rejected.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOfAny(['\\', ':']) >= 0
            || relative.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || relative.Split('/').Any(s => s is "" or "." or ".."))
            throw new InvalidDataException($"Neplatná cesta ve vydání: {relative}");
    }

    public static string Under(string root, string relative)
    {
        ValidatePath(relative);
        root = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // Appending a separator stops a root such as /x/game from accepting /x/gamer/file. The
        // result must lie strictly below the root.
        if (full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) == false)
            throw new InvalidDataException($"Cesta opouští cílovou složku: {relative}");
        var current = root;
        // Only the parent folders are checked, not the final segment. For "versions/guard" just
        // root/versions is tested.
        foreach (var segment in relative.Split('/')[..^1])
        {
            current = Path.Combine(current, segment);
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException($"Cesta vede přes odkaz na jinou složku: {relative}");
        }
        return full;
    }

    public static void Validate(Release release)
    {
        // A null buildId makes the comparison null, which is not false, so null is rejected like a
        // buildId containing '/'.
        if (string.IsNullOrEmpty(release.version) || release.buildId?.Contains('/') != false || release.files is not { Length: > 0 }
            || release.archiveBytes < 0 || IsHash(release.archiveSha256) == false || release.files.Any(f => f.bytes < 0 || IsHash(f.sha256) == false))
            throw new InvalidDataException("Popis vydání je neplatný.");
        // Because buildId has no '/', it is a single segment, and this rejects values such as
        // "..", "." or "a:b".
        ValidatePath(release.buildId);
        foreach (var file in release.files) ValidatePath(file.path);
        // Ignoring case, "Dallelia.exe" and "DALLELIA.EXE" count as the same file.
        if (release.files.DistinctBy(f => f.path, StringComparer.OrdinalIgnoreCase).Count() != release.files.Length)
            throw new InvalidDataException("Popis vydání uvádí některý soubor dvakrát.");
    }

    /// <summary>
    /// Only lowercase hex is accepted, so uppercase hashes fail even when correct.
    /// </summary>
    private static bool IsHash(string? text) => text is { Length: 64 } && text.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    public static async Task<string> FileHash(string path, CancellationToken cancellation)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellation));
    }
}
