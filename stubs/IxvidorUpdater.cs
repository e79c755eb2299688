/*
 * Stand-in for the Ixvidor framework's updater: its module and stored preferences, the types an
 * update backend hands to the updater, and the backend registration.
 */
using System.Text.Json.Serialization;
using Confio;
using Ixvidor.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Updater
{
    public sealed class UpdaterModule : IxvidorModule
    {
        public override void ConfigureModule(ModuleBuilder builder) => builder.AddSettings(UpdaterSettingsContext.Default);
    }

    [SettingsSection("Updater")]
    public sealed class UpdatePreferences
    {
        public string? Channel { get; set; }
    }

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(UpdatePreferences))]
    internal partial class UpdaterSettingsContext : JsonSerializerContext, ISettingsContext
    {
        IReadOnlyList<SettingsDeclaration> ISettingsContext.GetSettingsDeclarations()
            => [SettingsDeclaration.Create<UpdatePreferences>(this, "Updater", _ => new UpdatePreferences())];
    }

    public sealed record UpdateCheckResult(string CurrentVersion, bool HasUpdate, UpdateRelease? Release,
        DateTimeOffset CheckedAt, string? ErrorMessage, UpdatePackageRequirements? Requirements,
        UpdateSignatureVerification? Signature)
    {
        public string? MinimumSupportedVersion => Release?.MinimumSupportedVersion;
    }

    // Target holds the update source's own object for the release.
    public sealed record UpdateRelease(string Version, DateTimeOffset? PublishedAt, bool Mandatory, string? Notes,
        string PackageName, long PackageSize, long? SignatureSize, object? Target, string? MinimumSupportedVersion);

    public sealed record UpdatePackageRequirements(string Version, string? Architecture, string Filename);

    public sealed record UpdateSignatureVerification(bool Verified, string? KeyId, string? Algorithm, string? Diagnostic,
        KeyPolicyState KeyPolicyState, DateTimeOffset? KeyExpiresAt, bool Revoked, UpdateTrustState TrustState);

    public enum KeyPolicyState { None }

    public enum UpdateTrustState { Untrusted, Trusted }

    public sealed record UpdateHistoryPage(IReadOnlyList<UpdateHistoryItem> Items, int? NextOffset);

    public sealed record UpdateHistoryItem(string Version, DateTimeOffset? PublishedAt, string? Notes, long PackageSize);

    public sealed class UpdateSourceConfigurationException(string message) : Exception(message);

    public static class UpdateVersion
    {
        // Compares dotted numeric versions part by part; a pre-release tag ranks below its release.
        public static int Compare(string left, string right)
        {
            string[] a = left.Split('-', 2), b = right.Split('-', 2);
            string[] x = a[0].Split('.'), y = b[0].Split('.');
            for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                var order = (i < x.Length ? long.Parse(x[i]) : 0).CompareTo(i < y.Length ? long.Parse(y[i]) : 0);
                if (order != 0)
                {
                    return order;
                }
            }
            return a.Length != b.Length ? b.Length - a.Length : a.Length == 1 ? 0 : string.CompareOrdinal(a[1], b[1]);
        }
    }
}

namespace Ixvidor.Updater.Internal
{
    public interface IUpdateBackend
    {
        bool CanInstallUpdates { get; }
        bool CanCheckForUpdates { get; }
        string? UnavailableReason { get; }
        string? Channel { get; }
        string? CurrentVersion { get; }
        Task<IReadOnlyList<string>> GetChannelsAsync(CancellationToken cancellationToken);
        void SelectChannel(string channel);
        Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken);
        bool SupportsPrepared(UpdateRelease release, UpdateCheckResult previous, UpdateCheckResult current);
        Task<UpdateHistoryPage?> GetHistoryAsync(int offset, CancellationToken cancellationToken);
        Task<IPreparedUpdate> PrepareAsync(UpdateRelease release, IProgress<int>? progress, CancellationToken cancellationToken);
    }

    public interface IPreparedUpdate : IAsyncDisposable
    {
        bool CanRestart { get; }
        ValueTask ApplyAsync(bool restart);
    }

    public static class UpdaterRegistration
    {
        public static void AddBackend(IServiceCollection services, Func<IServiceProvider, IUpdateBackend> factory)
            => services.AddSingleton(factory);
    }
}
