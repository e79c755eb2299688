/*
 * Runs each job of the module through a host built as an application builds it.
 */
using System.Security.Cryptography;
using Ixvidor.Updater.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Vernext;
using Vernext.Directory;
using Xunit;

namespace Ixvidor.Updater.Vernext.Tests;

public class BackendTests
{
    /// <summary>
    /// Port 1 on loopback stands where another setting is meant to replace it. Asserts expecting a
    /// release only pass if the replacement took effect.
    /// </summary>
    private static readonly Uri Unreachable = new("http://127.0.0.1:1/");

    /// <summary>
    /// Builds the host from args, as Program does, so the args become command-line configuration.
    /// The configure callback runs before Build, so its registrations are in place when the host is
    /// built.
    /// </summary>
    private static IServiceProvider Services(Action<HostApplicationBuilder> configure, params string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        configure(builder);
        return builder.Build().Services;
    }

    /// <summary>
    /// Building the host and resolving the backend happen here. An exception from either reaches
    /// the caller, and the default-executor test relies on this.
    /// </summary>
    private static IUpdateBackend Backend(Action<HostApplicationBuilder> configure, params string[] args)
        => Services(configure, args).GetRequiredService<IUpdateBackend>();

    // A backend reading its address from the UpdateSource settings.
    private static IUpdateBackend Source(object address, params string[] args)
        => Backend(builder => builder.AddVernextUpdater(), [$"--UpdateSource:serviceAddress={address}", .. args]);

    // A backend installing into target through an application-registered directory executor.
    private static IUpdateBackend Installing(Feed feed, string target) => Backend(builder => builder.AddVernextUpdater(feed.Address)
        .Services.AddSingleton<IUpdateExecutor>(new DirectoryUpdateExecutor(new UpdateOptions { TargetDirectory = target, PreservePaths = ["settings.txt"] })));

    /// <summary>
    /// Four registration routes must each reach the feed: options given to AddVernextUpdater, an
    /// address given to it, and two pairs of ConfigureVernextUpdater calls. In each pair the later
    /// call, pointing at the feed, has to win over the unreachable one. The feed's 900.0.0 counts
    /// as newer, so HasUpdate holds; on failure the check's error message is shown.
    /// </summary>
    [Fact]
    public async Task RegistersTheBackendEachWay()
    {
        await using var feed = new Feed();
        feed.Write(null, ("900.0.0", "stable", null));
        var preserved = new List<string> { "keep.txt" };
        var services = Services(builder => builder.AddVernextUpdater(new UpdateOptions { ServiceAddress = feed.Address, PreservePaths = preserved }));
        // The list is changed after the builder is configured. The registered UpdateOptions must
        // still hold only keep.txt.
        preserved.Add("later.txt");
        Assert.Equal(["keep.txt"], services.GetRequiredService<UpdateOptions>().PreservePaths);
        IUpdateBackend[] backends =
        [
            services.GetRequiredService<IUpdateBackend>(),
            Backend(builder => builder.AddVernextUpdater(feed.Address)),
            Backend(builder => builder.AddVernextUpdater().Services.ConfigureVernextUpdater(new UpdateOptions { ServiceAddress = Unreachable })
                .ConfigureVernextUpdater(new UpdateOptions { ServiceAddress = feed.Address })),
            Backend(builder => builder.AddVernextUpdater().Services.ConfigureVernextUpdater(Unreachable).ConfigureVernextUpdater(feed.Address)),
        ];
        foreach (var backend in backends)
        {
            var result = await backend.CheckAsync(default);
            Assert.True(result.HasUpdate, result.ErrorMessage);
        }
    }

    /// <summary>
    /// Command-line settings override the options given in code. The UpdateSource address replaces
    /// the unreachable default, and Updater:channel=stable replaces beta. The check therefore finds
    /// 900.0.0, not the newer beta 901.0.0, and the feed verifies with the matching key.
    /// </summary>
    [Fact]
    public async Task ReadsTheUpdateSource()
    {
        await using var feed = new Feed();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        feed.Write(key, ("900.0.0", "stable", null), ("901.0.0", "beta", null));
        var defaults = new UpdateOptions { ServiceAddress = Unreachable, PublicKeyPem = key.ExportSubjectPublicKeyInfoPem(), Channel = "beta" };
        var backend = Backend(builder => builder.AddVernextUpdater(defaults), $"--UpdateSource:serviceAddress={feed.Address}", "--Updater:channel=stable");
        var result = await backend.CheckAsync(default);
        Assert.Equal(("stable", "900.0.0", true), (backend.Channel, result.Release?.Version, result.Signature?.Verified));
        // Each of these addresses must leave the backend built but unable to check, with a reason
        // set, rather than throwing.
        foreach (var address in new[] { "feed/", "http://example.com/", "https://127.0.0.1/?a=1" })
        {
            var unavailable = Source(address);
            Assert.False(unavailable.CanCheckForUpdates);
            Assert.NotNull(unavailable.UnavailableReason);
        }
    }

    [Fact]
    public async Task ChecksForUpdates()
    {
        await using var feed = new Feed();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The check must pick 901.0.0, the newest of three stable releases. Its requirements name
        // app-901.0.0.zip, and its minimum supported version is 900.0.0.
        feed.Write(key, ("1.0.0", "stable", null), ("900.0.0", "stable", null), ("901.0.0", "stable", "900.0.0"));
        var result = await Source(feed.Address, $"--UpdateSource:publicKeyPem={key.ExportSubjectPublicKeyInfoPem()}").CheckAsync(default);
        Assert.Equal(("901.0.0", "app-901.0.0.zip", "900.0.0", true),
            (result.Release?.Version, result.Requirements?.Filename, result.MinimumSupportedVersion, result.Signature?.Verified));
        // The feed is verified against another key's PEM, so verification fails and the result
        // carries no release.
        result = await Source(feed.Address, $"--UpdateSource:publicKeyPem={other.ExportSubjectPublicKeyInfoPem()}").CheckAsync(default);
        Assert.Equal((false, false), (result.HasUpdate, result.Signature?.Verified));
        // This checker reports 0.0.1 as the current version, unlike the running one. CheckAsync
        // must throw a configuration exception instead of returning a result.
        var backend = Backend(builder => builder.AddVernextUpdater().Services.AddSingleton<IUpdateChecker>(new OtherVersion()));
        await Assert.ThrowsAsync<UpdateSourceConfigurationException>(() => backend.CheckAsync(default));
    }

    [Fact]
    public async Task ListsAndSelectsChannels()
    {
        await using var feed = new Feed();
        feed.Write(null, ("900.0.0", "stable", null), ("901.0.0", "beta", null));
        var backend = Source(feed.Address);
        // Each channel is listed once, in feed order. Selecting stable makes the check skip the
        // newer beta release.
        Assert.Equal(["stable", "beta"], await backend.GetChannelsAsync(default));
        backend.SelectChannel("stable");
        Assert.Equal(("stable", "900.0.0"), (backend.Channel, (await backend.CheckAsync(default)).Release?.Version));
    }

    [Fact]
    public async Task PagesTheHistory()
    {
        await using var feed = new Feed();
        // Six releases are served in pages of five. Offset 0 gives 6.0.0 down to 2.0.0, with next
        // offset 5. Offset 5 gives only 1.0.0 and no next offset, so the history runs newest
        // first.
        feed.Write(null, [.. Enumerable.Range(1, 6).Select(major => ($"{major}.0.0", "stable", (string?)null))]);
        var backend = Source(feed.Address);
        var first = (await backend.GetHistoryAsync(0, default))!;
        var last = (await backend.GetHistoryAsync(first.NextOffset!.Value, default))!;
        Assert.Equal(("6.0.0", 5, 5), (first.Items[0].Version, first.Items.Count, first.NextOffset));
        Assert.Equal(("1.0.0", null), (last.Items.Single().Version, last.NextOffset));
    }

    [Fact]
    public async Task DownloadsAndVerifiesThePackage()
    {
        await using var feed = new Feed();
        feed.Write(null, ("900.0.0", "stable", null));
        // The update is prepared and disposed without being applied, so only the download and its
        // verification run.
        var backend = Installing(feed, feed.Folder);
        var release = (await backend.CheckAsync(default)).Release!;
        var progress = new Recorder();
        await (await backend.PrepareAsync(release, progress, default)).DisposeAsync();
        // The percentages stay within 0 to 99 and never decrease. They end at 99 once the package
        // is read, so the download never reports 100.
        Assert.Equal(99, progress.Last());
        Assert.All(progress, percent => Assert.InRange(percent, 0, 99));
        Assert.Equal(progress.Order(), progress);
        var package = Path.Combine(feed.Folder, release.PackageName);
        var bytes = File.ReadAllBytes(package);
        // Flipping one bit keeps the size but changes the SHA-256, so preparing again must throw
        // InvalidDataException.
        bytes[^1] ^= 1;
        File.WriteAllBytes(package, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => backend.PrepareAsync(release, null, default));
    }

    [Fact]
    public async Task AppliesThePreparedUpdate()
    {
        await using var feed = new Feed();
        feed.Write(null, ("900.0.0", "stable", null));
        var target = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(target, "settings.txt"), "mine");
        // A directory named app.txt blocks copying the package's app.txt, so the first apply
        // fails. settings.txt is a preserved path and must keep its content.
        Directory.CreateDirectory(Path.Combine(target, "app.txt"));
        var backend = Installing(feed, target);
        await using var update = await backend.PrepareAsync((await backend.CheckAsync(default)).Release!, null, default);
        // A failed apply surfaces as InvalidOperationException, with the Failed status in its
        // message.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => update.ApplyAsync(false).AsTask());
        Assert.Contains("Failed", failure.Message);
        Directory.Delete(Path.Combine(target, "app.txt"));
        // Once the blocking directory is removed, the same prepared update applies. A failed apply
        // therefore leaves the prepared update usable, and app.txt ends up holding 900.0.0.
        await update.ApplyAsync(false);
        Assert.Equal(["900.0.0", "mine"], new[] { "app.txt", "settings.txt" }.Select(name => File.ReadAllText(Path.Combine(target, name))));
        Directory.Delete(target, true);
    }

    [Fact]
    public async Task DefaultExecutorInstallsOnlyThePublishedApplication()
    {
        await using var feed = new Feed();
        feed.Write(null, ("900.0.0", "stable", null));
        var backend = Source(feed.Address);
        var release = (await backend.CheckAsync(default)).Release!;
        // With no executor registered by the application, the backend can check but cannot
        // install, and PrepareAsync throws.
        Assert.False(backend.CanInstallUpdates);
        await Assert.ThrowsAsync<InvalidOperationException>(() => backend.PrepareAsync(release, null, default));
        // Naming the feed folder as TargetDirectory makes building or resolving the backend throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Backend(builder => builder.AddVernextUpdater(new UpdateOptions { TargetDirectory = feed.Folder })));
    }

    [Fact]
    public void SupportsPreparedUpdatesByMinimum()
    {
        // The two backends differ only in whether a channel is set.
        var channel = Source(Unreachable, "--Updater:channel=stable");
        var any = Source(Unreachable);
        // Each call passes the prepared release, the check it came from and a fresh check. When
        // the minimum is dropped, 1.0.0 stays usable. Release 2.1.0 meets a new minimum of 2.0.0,
        // while 1.0.0 does not. A minimum unchanged at 2.0.0 keeps 1.0.0, but one raised from
        // 1.5.0 to 2.0.0 rejects it.
        Assert.True(any.SupportsPrepared(Release("1.0.0"), Result("2.0.0"), Result(null)));
        Assert.True(channel.SupportsPrepared(Release("2.1.0"), Result(null), Result("2.0.0")));
        Assert.False(channel.SupportsPrepared(Release("1.0.0"), Result(null), Result("2.0.0")));
        Assert.True(any.SupportsPrepared(Release("1.0.0"), Result("2.0.0"), Result("2.0.0")));
        Assert.False(any.SupportsPrepared(Release("1.0.0"), Result("1.5.0"), Result("2.0.0")));
    }

    /// <summary>
    /// Only the version and the minimum are set; every other field is empty, zero or null.
    /// </summary>
    private static UpdateRelease Release(string version, string? minimum = null) => new(version, null, false, null, "", 0, null, null, minimum);

    /// <summary>
    /// The result's MinimumSupportedVersion is derived from its release, so it equals the given
    /// minimum.
    /// </summary>
    private static UpdateCheckResult Result(string? minimum) => new("", true, Release("", minimum), default, null, null, null);

    /// <summary>
    /// Keeps every reported percentage in order, so the download test can check the range and the
    /// ordering.
    /// </summary>
    private sealed class Recorder : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }

    // A source that reports another installed version than the running one.
    private sealed class OtherVersion : IUpdateChecker
    {
        public Task<global::Vernext.UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
            => Task.FromResult(new global::Vernext.UpdateCheckResult { CurrentVersion = "0.0.1" });

        /// <summary>
        /// The test that registers this checker only calls CheckAsync.
        /// </summary>
        public Task<UpdateHistory?> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }
}
