/*
 * Stand-in for the Vernext update SDK. A feed is a folder served over HTTP at the service address:
 * releases.json lists the releases, and releases.json.sig, read when a public key is set, holds a
 * base64 ECDSA P-256 SHA-256 signature of it. Packages are zips beside them, checked for size and
 * SHA-256 when downloaded, then handed to the registered executor.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Vernext;

public sealed record UpdateOptions
{
    public Uri? ServiceAddress { get; init; }
    public string? ApplicationId { get; init; }
    public string? PublicKeyPem { get; init; }
    public string? Channel { get; init; }
    public string? TargetDirectory { get; init; }
    public IReadOnlyList<string> RestartArguments { get; init; } = [];
    public IReadOnlyList<string> PreservePaths { get; init; } = [];
}

// One entry of releases.json.
public sealed record UpdateRelease(string Version, string? Channel, DateTimeOffset? PublishedAt, bool Mandatory,
    string? Notes, string PackageName, long PackageSize, long? SignatureSize, string Sha256,
    string? MinimumSupportedVersion, string? Architecture);

public sealed record PackageRequirements(string Version, string? Architecture, string Filename);

public enum KeyPolicyState { None }

public enum UpdateTrustState { Untrusted, Trusted }

public sealed record SignatureVerification(bool Verified, string KeyId, string Algorithm, string? Diagnostic,
    KeyPolicyState KeyPolicyState, DateTimeOffset? KeyExpiresAt, bool Revoked, UpdateTrustState TrustState);

public record UpdateCheckResult
{
    public required string CurrentVersion { get; init; }
    public UpdateRelease? AvailableRelease { get; init; }
    public bool HasUpdate => AvailableRelease is not null;
    public string? MinimumSupportedVersion => AvailableRelease?.MinimumSupportedVersion;
    public PackageRequirements? Requirements => AvailableRelease is null
        ? null
        : new(AvailableRelease.Version, AvailableRelease.Architecture, AvailableRelease.PackageName);
    public DateTimeOffset CheckedAt { get; } = DateTimeOffset.UtcNow;
    public string? ErrorMessage { get; init; }
    public SignatureVerification? Signature { get; init; }
}

// A check result that found a release, with the address its package downloads from.
public sealed record UpdateCandidate : UpdateCheckResult
{
    public required Uri PackageUri { get; init; }
}

public sealed record UpdateHistory(IReadOnlyList<UpdateRelease> Items, int? NextOffset);

public enum UpdateProgressStage { DownloadingPackage }

public readonly record struct UpdateProgress(UpdateProgressStage Stage, long CompletedBytes, long? TotalBytes);

public sealed record VerifiedUpdateFile(string Path);

public enum UpdateResultStatus { Succeeded, RequiresRestart, Failed }

public sealed record UpdateResult(UpdateResultStatus Status, string Phase, string? Diagnostic);

public interface IUpdateChecker
{
    Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default);
    Task<UpdateHistory?> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default);
}

public interface IUpdateExecutor
{
    Task<IUpdateHandoff> PrepareAsync(VerifiedUpdateFile verifiedFile, IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IUpdateHandoff : IAsyncDisposable
{
    bool CanRestart { get; }
    Task<UpdateResult> CommitAsync(bool restart);
}

public interface IUpdateManager
{
    string? CurrentVersion { get; }
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    Task<UpdateHistory?> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default);
    Task<IUpdateHandoff> DownloadAndPrepareAsync(UpdateCandidate candidate, IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public sealed class JsonUpdateChecker : IUpdateChecker, IDisposable
{
    private const int PageSize = 5;
    private readonly HttpClient _http = new();
    private readonly UpdateOptions _options;

    private JsonUpdateChecker(UpdateOptions options) => (_options, Channel) = (options, options.Channel);

    // A null channel takes the releases of every channel.
    public string? Channel { get; private set; }

    public static JsonUpdateChecker FromService(UpdateOptions options) => new(options);

    public void SelectChannel(string channel) => Channel = channel;

    public async Task<IReadOnlyList<string>> GetChannelsAsync(CancellationToken cancellationToken = default)
        => (await ReadAsync(cancellationToken)).Releases.Select(release => release.Channel).OfType<string>().Distinct().ToArray();

    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            var (releases, signature) = await ReadAsync(cancellationToken);
            if (signature is { Verified: false })
            {
                return new UpdateCheckResult { CurrentVersion = currentVersion, Signature = signature, ErrorMessage = signature.Diagnostic };
            }
            var release = OnChannel(releases).FirstOrDefault(release =>
                Ixvidor.Updater.UpdateVersion.Compare(release.Version, currentVersion) > 0);
            return release is null
                ? new UpdateCheckResult { CurrentVersion = currentVersion, Signature = signature }
                : new UpdateCandidate
                {
                    CurrentVersion = currentVersion, AvailableRelease = release, Signature = signature,
                    PackageUri = new Uri(_options.ServiceAddress!, release.PackageName)
                };
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            return new UpdateCheckResult { CurrentVersion = currentVersion, ErrorMessage = exception.Message };
        }
    }

    public async Task<UpdateHistory?> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default)
    {
        var releases = OnChannel((await ReadAsync(cancellationToken)).Releases).ToArray();
        return new(releases.Skip(offset).Take(PageSize).ToArray(), offset + PageSize < releases.Length ? offset + PageSize : null);
    }

    public void Dispose() => _http.Dispose();

    // Newest first; the stand-in shares the framework stand-in's version order.
    private IEnumerable<UpdateRelease> OnChannel(IEnumerable<UpdateRelease> releases)
        => releases.Where(release => Channel is null || release.Channel == Channel)
            .OrderByDescending(release => release.Version, Comparer<string>.Create(Ixvidor.Updater.UpdateVersion.Compare));

    private async Task<(UpdateRelease[] Releases, SignatureVerification? Signature)> ReadAsync(CancellationToken cancellationToken)
    {
        var address = _options.ServiceAddress ?? throw new InvalidOperationException("No update service address is set.");
        var feed = await _http.GetByteArrayAsync(new Uri(address, "releases.json"), cancellationToken);
        var releases = JsonSerializer.Deserialize<UpdateRelease[]>(feed, JsonSerializerOptions.Web)!;
        return (releases, _options.PublicKeyPem is null
            ? null
            : Verify(feed, await _http.GetStringAsync(new Uri(address, "releases.json.sig"), cancellationToken)));
    }

    private SignatureVerification Verify(byte[] feed, string signature)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(_options.PublicKeyPem);
        var verified = key.VerifyData(feed, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return new(verified, Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()))[..16],
            "ECDSA-P256-SHA256", verified ? null : "The feed signature does not match the public key.",
            KeyPolicyState.None, null, false, verified ? UpdateTrustState.Trusted : UpdateTrustState.Untrusted);
    }
}

public sealed class UpdateManager(IUpdateChecker checker, IUpdateExecutor executor) : IUpdateManager
{
    private static readonly HttpClient Http = new();

    public string? CurrentVersion { get; } = Assembly.GetEntryAssembly()
        ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];

    public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        => checker.CheckAsync(CurrentVersion!, cancellationToken);

    public Task<UpdateHistory?> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default)
        => checker.GetHistoryAsync(offset, cancellationToken);

    public async Task<IUpdateHandoff> DownloadAndPrepareAsync(UpdateCandidate candidate,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var release = candidate.AvailableRelease!;
        var path = Path.GetTempFileName();
        try
        {
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            await using (var source = await Http.GetStreamAsync(candidate.PackageUri, cancellationToken))
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                long completed = 0;
                for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    completed += read;
                    progress?.Report(new(UpdateProgressStage.DownloadingPackage, completed, release.PackageSize));
                }
                if (completed != release.PackageSize
                    || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"The package {release.PackageName} does not match its size and SHA-256.");
                }
            }
            return await executor.PrepareAsync(new VerifiedUpdateFile(path), progress, cancellationToken);
        }
        finally
        {
            File.Delete(path);
        }
    }
}

public static class VernextServiceCollectionExtensions
{
    public static IServiceCollection AddVernext(this IServiceCollection services, Uri serviceAddress, UpdateOptions? options)
        => Add(services, serviceAddress, options);

    public static IServiceCollection AddVernext(this IServiceCollection services, UpdateOptions? options)
        => Add(services, null, options);

    private static IServiceCollection Add(IServiceCollection services, Uri? serviceAddress, UpdateOptions? options)
    {
        services.TryAddSingleton(options ?? new UpdateOptions());
        services.TryAddSingleton<IUpdateChecker>(provider =>
        {
            var registered = provider.GetRequiredService<UpdateOptions>();
            return JsonUpdateChecker.FromService(serviceAddress is null ? registered : registered with { ServiceAddress = serviceAddress });
        });
        services.TryAddSingleton<IUpdateManager>(provider =>
            new UpdateManager(provider.GetRequiredService<IUpdateChecker>(), provider.GetRequiredService<IUpdateExecutor>()));
        return services;
    }
}
