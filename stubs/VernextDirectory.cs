/*
 * Stand-in for the Vernext SDK's directory executor: it extracts a verified zip package into a
 * staging folder and, on commit, copies it over the target folder, leaving the preserved paths
 * alone. The target's lock is a lock file held with FileShare.None, counted within one process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;

namespace Vernext.Directory;

public sealed class DirectoryUpdateExecutor(UpdateOptions options) : IUpdateExecutor
{
    private static readonly Dictionary<string, (FileStream File, int Leases)> Locks = [];
    private readonly string _target = Path.GetFullPath(options.TargetDirectory ?? AppContext.BaseDirectory);

    public Task<IUpdateHandoff> PrepareAsync(VerifiedUpdateFile verifiedFile, IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var staging = System.IO.Directory.CreateTempSubdirectory("vernext-").FullName;
        ZipFile.ExtractToDirectory(verifiedFile.Path, staging);
        return Task.FromResult<IUpdateHandoff>(new Handoff(options, _target, staging));
    }

    // Throws when another process holds the lock.
    public IDisposable AcquireApplicationLock()
    {
        var path = Path.Combine(_target, ".vernext.lock");
        lock (Locks)
        {
            Locks[path] = Locks.TryGetValue(path, out var held)
                ? (held.File, held.Leases + 1)
                : (new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), 1);
        }
        return new Lease(path);
    }

    // Null when the target is not the current application's folder or another process holds it.
    public IDisposable? AcquireCurrentApplicationLock()
    {
        if (Path.GetRelativePath(AppContext.BaseDirectory, _target) != ".")
        {
            return null;
        }
        try
        {
            return AcquireApplicationLock();
        }
        catch (IOException)
        {
            return null;
        }
    }

    private sealed class Lease(string path) : IDisposable
    {
        public void Dispose()
        {
            lock (Locks)
            {
                var (file, leases) = Locks[path];
                if (leases > 1)
                {
                    Locks[path] = (file, leases - 1);
                    return;
                }
                Locks.Remove(path);
                file.Dispose();
            }
        }
    }

    private sealed class Handoff(UpdateOptions options, string target, string staging) : IUpdateHandoff
    {
        public bool CanRestart => Environment.ProcessPath is not null;

        public Task<UpdateResult> CommitAsync(bool restart)
        {
            var phase = "copy";
            try
            {
                foreach (var file in System.IO.Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(staging, file);
                    if (options.PreservePaths.Any(path => relative == path || relative.StartsWith(path.TrimEnd('/') + "/")))
                    {
                        continue;
                    }
                    var destination = Path.Combine(target, relative);
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(file, destination, true);
                }
                if (!restart)
                {
                    return Task.FromResult(new UpdateResult(UpdateResultStatus.RequiresRestart, phase, null));
                }
                phase = "restart";
                Process.Start(Environment.ProcessPath!, options.RestartArguments);
                return Task.FromResult(new UpdateResult(UpdateResultStatus.Succeeded, phase, null));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
            {
                return Task.FromResult(new UpdateResult(UpdateResultStatus.Failed, phase, exception.Message));
            }
        }

        public ValueTask DisposeAsync()
        {
            System.IO.Directory.Delete(staging, true);
            return ValueTask.CompletedTask;
        }
    }
}
