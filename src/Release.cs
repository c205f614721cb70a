/*
 * Shapes of the release description read from release.json, including the archive and each listed
 * file.
 */
namespace Dallelia.Launcher;

public sealed record Release(string version, string buildId, int protocol, int handoff, long archiveBytes, string archiveSha256, PayloadFile[] files);

public sealed record PayloadFile(string path, long bytes, string sha256);
