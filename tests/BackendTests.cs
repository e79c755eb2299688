/*
 * Runs each job of the module through a host built as an application builds it.
 */
using Ixvidor.Updater.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Ixvidor.Updater.Vernext.Tests;

public class BackendTests
{
    private static IUpdateBackend Backend(Action<HostApplicationBuilder> configure, params string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        configure(builder);
        return builder.Build().Services.GetRequiredService<IUpdateBackend>();
    }

    [Fact]
    public async Task ChecksForUpdates()
    {
        await using var feed = new Feed();
        feed.Write(null, ("900.0.0", "stable", null));
        var backend = Backend(builder => builder.AddVernextUpdater(), $"--UpdateSource:serviceAddress={feed.Address}");

        var result = await backend.CheckAsync(default);

        Assert.True(result.HasUpdate, result.ErrorMessage);
        Assert.Equal("900.0.0", result.Release!.Version);
    }
}
