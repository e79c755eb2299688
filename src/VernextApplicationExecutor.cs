/*
 * Resolves the running app's install root, using the enclosing .app folder when the base directory
 * is a bundle's Contents/MacOS on macOS. Any other target directory is rejected, and a directory
 * executor is built only when the deployment marker exists in the root or, for a bundle, in
 * Contents/Resources. Building it takes the application lock, released at process exit; without
 * it, PrepareAsync throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vernext;
using Vernext.Directory;

namespace Ixvidor.Updater.Vernext;

sealed class VernextApplicationExecutor : IUpdateExecutor
{
    private readonly DirectoryUpdateExecutor? _executor;

    internal VernextApplicationExecutor(UpdateOptions options)
    {
        var executable = new DirectoryInfo(AppContext.BaseDirectory);
        // For example, /Apps/Foo.app/Contents/MacOS yields /Apps/Foo.app; any other shape leaves
        // bundle null.
        var bundle = OperatingSystem.IsMacOS() && executable.Name == "MacOS"
            && executable.Parent?.Name == "Contents"
            && executable.Parent.Parent?.Name.EndsWith(".app", StringComparison.Ordinal) == true
            ? executable.Parent.Parent
            : null;
        var root = bundle?.FullName ?? executable.FullName;
        // GetRelativePath yields "." only when both paths name the same folder.
        if (options.TargetDirectory is not null
            && Path.GetRelativePath(root, options.TargetDirectory) != ".")
        {
            throw new ArgumentException(
                "The default Vernext executor updates the current application only. Register an IUpdateExecutor for a different target.",
                nameof(options));
        }
        var marker = Path.Combine(
            bundle is null ? root : Path.Combine(root, "Contents", "Resources"),
            "ixvidor-vernext.deployment");
        if (!File.Exists(marker))
        {
            return;
        }
        // Pins the target to the resolved root.
        _executor = new DirectoryUpdateExecutor(options with { TargetDirectory = root });
        HoldUntilProcessExit(_executor.AcquireApplicationLock());
    }

    internal bool CanInstall => _executor is not null;

    public Task<IUpdateHandoff> PrepareAsync(VerifiedUpdateFile verifiedFile, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
        => (_executor ?? throw new InvalidOperationException("Installing a Vernext update requires the application publish layout."))
            .PrepareAsync(verifiedFile, progress, cancellationToken);

    private static void HoldUntilProcessExit(IDisposable lease)
    {
        EventHandler? handler = null;
        // Declared first so the lambda can unsubscribe itself.
        handler = (_, _) =>
        {
            AppDomain.CurrentDomain.ProcessExit -= handler;
            lease.Dispose();
        };
        AppDomain.CurrentDomain.ProcessExit += handler;
    }
}
