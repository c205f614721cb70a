/*
 * Command-line entry point that takes an install folder, a server address and a login token. It
 * fetches the latest release, installs it through GameInstall, starts the game and passes the
 * token to it. Exit code 2 means wrong arguments, 1 means a handled failure and 0 means the game
 * acknowledged the handoff.
 */
using System.Diagnostics;
using Dallelia.Launcher;

if (args.Length != 3) { Console.Error.WriteLine("Použití: dotnet run --project src -- <složka instalace> <adresa serveru> <přihlašovací token>"); return 2; }
using var cancel = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive after Ctrl+C. The token then cancels the awaited calls,
// which end in the catch below with exit code 1.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
try
{
    var client = new LauncherClient(new HttpClient { BaseAddress = new Uri(args[1]) });
    var release = await client.Latest(cancel.Token);
    var install = new GameInstall(args[0]);
    await install.Install(client, release, new Progress<(string, double)>(p => Console.WriteLine($"{p.Item1}: {p.Item2:P0}")), cancel.Token);
    // Datová složka hry je Dallelia_Data, spustitelný soubor tedy Dallelia.exe; Extract zapisuje prosté soubory bez práva spuštění.
    var game = Path.Combine(install.DirectoryFor(release), "Dallelia.exe");
    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(game, File.GetUnixFileMode(game) | UnixFileMode.UserExecute);
    using var process = Process.Start(new ProcessStartInfo(game) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
    // The token is passed over standard input, not on the command line.
    await process.StandardInput.WriteLineAsync(args[2]);
    // Closing standard input lets the game see end of input after the single token line.
    process.StandardInput.Close();
    await HandoffProtocol.ReadAcknowledgement(process.StandardOutput.BaseStream, cancel.Token);
    Console.WriteLine($"Hra ve verzi {release.version} převzala přihlášení.");
    return 0;
}
catch (Exception e) when (e is InvalidDataException or IOException or HttpRequestException or OperationCanceledException)
{
    // Only the four listed exception types are reported this way. Any other exception propagates
    // unhandled.
    Console.Error.WriteLine(e.Message);
    return 1;
}
