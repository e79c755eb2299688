/*
 * The example host: an application that loads the Vernext updater module, reads its settings from
 * appsettings.json and the command line, and runs one job of the update backend per command.
 */
using Ixvidor.Updater;
using Ixvidor.Updater.Internal;
using Ixvidor.Updater.Vernext;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Runs one update job, picked by the command words, against the update backend that the host
// registers. A usage error exits with 2 and an unusable backend with 1. The channels and history
// commands return before any check. The check, channel and install commands share one CheckAsync
// and print its result. Install then prepares the found release, checks again to confirm the
// backend still supports it, and applies it.
var builder = Host.CreateApplicationBuilder(args);
builder.AddVernextUpdater();
using var host = builder.Build();
var backend = host.Services.GetRequiredService<IUpdateBackend>();
// Dropping the arguments that begin with -- leaves only the command words for matching. The
// --restart flag is read from args directly further down.
var words = args.Where(arg => !arg.StartsWith("--")).ToArray();
if (words is not (["check"] or ["channels"] or ["channel", _] or ["history"] or ["history", _] or ["install"]))
{
    Console.WriteLine("usage: example check | channels | channel NAME | history [OFFSET] | install [--restart]");
    return 2;
}
// The flags are printed before the availability test, so check reports them even when the backend
// is unusable and the program exits with 1.
if (words[0] == "check")
{
    Console.WriteLine($"CanCheckForUpdates: {backend.CanCheckForUpdates}, CanInstallUpdates: {backend.CanInstallUpdates}, UnavailableReason: {backend.UnavailableReason}");
}
if (!backend.CanCheckForUpdates)
{
    Console.WriteLine($"Updates are unavailable: {backend.UnavailableReason}");
    return 1;
}
switch (words)
{
    case ["channels"]:
        Console.WriteLine($"Channel: {backend.Channel ?? "(all)"}");
        Console.WriteLine($"Channels: {string.Join(", ", await backend.GetChannelsAsync(default))}");
        return 0;
    case ["history", ..]:
        var page = await backend.GetHistoryAsync(words.Length > 1 ? int.Parse(words[1]) : 0, default);
        foreach (var item in page?.Items ?? [])
        {
            Console.WriteLine($"{item.Version}  {item.PublishedAt:yyyy-MM-dd}  {item.PackageSize} bytes  {item.Notes}");
        }
        Console.WriteLine($"Next offset: {page?.NextOffset?.ToString() ?? "(none)"}");
        return 0;
    // The selection holds only for this run. The break falls through to the check, so the release
    // on the chosen channel is shown.
    case ["channel", var channel]:
        backend.SelectChannel(channel);
        break;
}
var result = await backend.CheckAsync(default);
Console.WriteLine($"Current version: {result.CurrentVersion}, update: {result.HasUpdate}");
if (result.Release is { } release)
{
    Console.WriteLine($"Release: {release.Version} of {release.PublishedAt:yyyy-MM-dd}, mandatory: {release.Mandatory}, package: {release.PackageName} ({release.PackageSize} bytes)");
    Console.WriteLine($"Notes: {release.Notes}");
}
Console.WriteLine($"Requirements: {result.Requirements}");
Console.WriteLine($"Signature: {result.Signature}");
Console.WriteLine($"Minimum supported version: {result.MinimumSupportedVersion}, error: {result.ErrorMessage}");
if (words[0] != "install" || result.Release is null)
{
    return 0;
}
await using var prepared = await backend.PrepareAsync(result.Release, new ConsoleProgress(), default);
if (!backend.SupportsPrepared(result.Release, result, await backend.CheckAsync(default)))
{
    Console.WriteLine("The prepared update is no longer supported; nothing was installed.");
    return 1;
}
// A restart happens only when the flag is given and the prepared update can restart.
var restart = args.Contains("--restart") && prepared.CanRestart;
await prepared.ApplyAsync(restart);
Console.WriteLine(restart ? $"Installed {result.Release.Version}; restarting." : $"Installed {result.Release.Version}; restart to use it.");
return 0;

sealed class ConsoleProgress : IProgress<int>
{
    public void Report(int value) => Console.WriteLine($"Downloading: {value}%");
}
