/*
 * Plugs the Vernext update source into the updater. Configuration adds the updater module and the
 * source settings. After services are configured, it registers the SDK and a backend factory. That
 * factory first tries to lock the running installation and then resolves the update checker, so a
 * lock that was acquired stays held even when the configuration error path returns an unavailable
 * backend.
 */
using System;
using System.Threading;
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Vernext;

namespace Ixvidor.Updater.Vernext;

public sealed class VernextUpdaterModule : Ixvidor.Core.IxvidorModule
{
    public override void ConfigureModule(Ixvidor.Core.ModuleBuilder builder)
    {
        builder.AddModule<UpdaterModule>();
        builder.AddSettings(VernextSourceSettingsContext.Default);
    }

    public override void PostConfigureServices(Ixvidor.Core.ModuleContext context)
    {
        VernextExtensions.RegisterSdk(context.Services);
        Ixvidor.Updater.Internal.UpdaterRegistration.AddBackend(context.Services, services =>
        {
            var executor = services.GetRequiredService<IUpdateExecutor>();
            // The default executor took its lock when it was built and allows installs only when
            // it can install; other executors, except the directory executor, leave installs
            // allowed without taking any lock.
            var installable = (executor as VernextApplicationExecutor)?.CanInstall ?? true;
            if (executor is global::Vernext.Directory.DirectoryUpdateExecutor directoryExecutor)
            {
                var installationLease = directoryExecutor.AcquireCurrentApplicationLock();
                installable = installationLease is not null;
                // Only the first lease is stored in the shared static field, and a lease from any
                // later factory run is disposed at once.
                if (installationLease is not null
                    && Interlocked.CompareExchange(ref _installationLease, installationLease, null) is not null)
                {
                    installationLease.Dispose();
                }
            }

            IUpdateChecker checker;
            try
            {
                checker = services.GetRequiredService<IUpdateChecker>();
            }
            catch (UpdateSourceConfigurationException exception)
            {
                // The logger is optional, and the exception message reaches the unavailable
                // backend whether or not a logger is found.
                services.GetService<ILogger<VernextUpdaterModule>>()?.LogWarning(
                    exception,
                    "Invalid Vernext update source configuration.");
                return VernextBackend.Unavailable(exception.Message);
            }

            return new VernextBackend(
                services.GetRequiredService<IUpdateManager>(),
                installable,
                checker);
        });
    }

    private static IDisposable? _installationLease;
}
