/*
 * xUnit tests that build real ZIP archives in memory and serve them through a fake HTTP handler.
 * The tests drive GameInstall, LauncherClient, HandoffProtocol and ReleaseRules end to end on
 * fresh temporary folders.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Xunit;

namespace Dallelia.Launcher.Tests;

public class LauncherTests
{
    static string Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    /// <summary>
    /// Each call creates a new, unique temporary directory, so tests never share state.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory().FullName;
    static Dictionary<string, byte[]> Game() => new()
    {
        ["Dallelia_Data/StreamingAssets/launcher-handoff.json"] = """{"protocol":1,"handoff":1}"""u8.ToArray(), ["Dallelia.exe"] = "hra"u8.ToArray()
    };

    // Sestaví ZIP ze souborů a popis vydání, který ho uvádí.
    static (byte[] zip, Release release) Build(Dictionary<string, byte[]> files)
    {
        var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (path, data) in files) { using var entry = archive.CreateEntry(path).Open(); entry.Write(data); }
        var zip = memory.ToArray();
        // The release always has version "1.0", buildId "b1", protocol and handoff 1, and the
        // archive's true size and hash. For this reason the server counts downloads only under
        // /builds/b1.zip.
        return (zip, new Release("1.0", "b1", 1, 1, zip.Length, Hex(zip), [.. files.Select(f => new PayloadFile(f.Key, f.Value.Length, Hex(f.Value)))]));
    }

    // Aktualizační server v paměti: podává release.json a builds/<buildId>.zip a počítá stažení.
    sealed class Server(byte[] zip, Release release) : HttpMessageHandler
    {
        public int Downloads;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path == "/builds/b1.zip") Downloads++;
            // Any path other than /release.json gets the archive, so only the two expected
            // requests are meaningful.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = path == "/release.json" ? JsonContent.Create(release) : new ByteArrayContent(zip) });
        }
    }

    [Fact]
    public async Task InstallsOnceAndReinstallsDamagedInstall()
    {
        var (zip, release) = Build(Game());
        var server = new Server(zip, release); var client = new LauncherClient(new HttpClient(server) { BaseAddress = new Uri("http://server.test/") });
        var install = new GameInstall(Temp());
        // Progress is null here, so Install must accept a missing progress reporter.
        await install.Install(client, await client.Latest(default), null, default);
        Assert.True(await install.Verify(release, default));
        // active.json in the install root records which build is active.
        Assert.Contains("\"buildId\":\"b1\"", File.ReadAllText(Path.Combine(install.Root, "active.json")));
        await install.Install(client, release, null, default);
        // The second Install with an intact install must not download again.
        Assert.Equal(1, server.Downloads);
        // Overwriting one installed file makes its hash differ from the release, which forces a
        // fresh download on the next Install.
        File.WriteAllText(Path.Combine(install.DirectoryFor(release), "Dallelia.exe"), "jiná");
        Assert.False(await install.Verify(release, default));
        await install.Install(client, release, null, default);
        Assert.Equal(2, server.Downloads);
        Assert.True(await install.Verify(release, default));
    }

    [Fact]
    public async Task ReadsOnlyCompleteAcknowledgement()
    {
        // An acknowledgement counts only with its newline. "OK" alone and a different word both
        // throw.
        await HandoffProtocol.ReadAcknowledgement(new MemoryStream("OK\n"u8.ToArray()), default);
        await Assert.ThrowsAsync<InvalidDataException>(() => HandoffProtocol.ReadAcknowledgement(new MemoryStream("OK"u8.ToArray()), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => HandoffProtocol.ReadAcknowledgement(new MemoryStream("NO\n"u8.ToArray()), default));
    }

    [Fact]
    public async Task WrongArchiveHashLeavesNoInstall()
    {
        var (zip, release) = Build(Game());
        // A well-formed hash that does not match the archive, so the failure comes from the hash
        // check, not from validation.
        release = release with { archiveSha256 = new string('0', 64) };
        var install = new GameInstall(Temp());
        var client = new LauncherClient(new HttpClient(new Server(zip, release)) { BaseAddress = new Uri("http://server.test/") });
        await Assert.ThrowsAsync<InvalidDataException>(() => install.Install(client, release, null, default));
        Assert.False(File.Exists(Path.Combine(install.Root, "active.json")));
        // After the failure the staging folder must be empty and no build may be active.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(install.Root, "staging")));
    }

    [Theory]
    [InlineData("navic.txt")]
    [InlineData("../mimo.txt")]
    public async Task ExtractRefusesUnlistedOrEscapingEntry(string extra)
    {
        // The release is built before the extra entry is added, so the archive below holds one
        // entry the release does not list.
        var files = Game(); var release = Build(files).release;
        files[extra] = [1];
        var folder = Temp(); var archive = Path.Combine(folder, "a.zip");
        File.WriteAllBytes(archive, Build(files).zip);
        await Assert.ThrowsAsync<InvalidDataException>(() => GameInstall.Extract(archive, Path.Combine(folder, "game"), release, default));
        // "../mimo.txt" would land in the folder above the extraction target. This confirms
        // nothing was written there.
        Assert.False(File.Exists(Path.Combine(folder, "mimo.txt")));
    }

    [Fact]
    public void RulesRefuseLinkedFolderAndTwiceListedPath()
    {
        var root = Temp();
        // A symbolic link named versions points to another temp folder, making it a reparse point
        // that Under refuses as a parent.
        Directory.CreateSymbolicLink(Path.Combine(root, "versions"), Temp());
        Assert.Throws<InvalidDataException>(() => ReleaseRules.Under(root, "versions/guard"));
        var release = Build(Game()).release;
        // The added copy, renamed DALLELIA.EXE, collides case-insensitively with the listed
        // Dallelia.exe.
        Assert.Throws<InvalidDataException>(() => ReleaseRules.Validate(release with { files = [.. release.files, release.files[1] with { path = "DALLELIA.EXE" }] }));
    }
}
